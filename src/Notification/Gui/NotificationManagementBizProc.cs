/*
 * Edits the notification observers as one list with no parent id or filter arguments, ending in a
 * blank observer for adding. Editing needs the ManageNotification app-function privilege.
 */
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Security;

namespace Notification.Gui
{
    public class NotificationManagementBizProc : BaseBusinessProcess {
        public NotificationManagementBizProc(ActiveBizProc procState) : base(procState) {
        }

        protected override void setupRuleNames() {
            m_getBizObjListRule = "getNotificationObservers";
            m_updateBizObjRule = "updateNotifyObserver";
            m_deleteBizObjRule = "deleteNotifyObserver";
        }

        public override Privileges CurrentEditPrivilege {
            get {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageNotification");
            }
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
            return new object[0];
        }

        protected override void getBizObjList() {
            base.getBizObjList();
            // Uses numElements where the calendar editors use Count. A blank row is added only to
            // an empty list or to one whose last row is saved.
            if(m_bizobjs != null && (m_bizobjs.numElements == 0 || !m_bizobjs[m_bizobjs.numElements -1].isNew)) {
                m_bizobjs.Add(createNewBizObj());
            }
        }

        public override IBizObj createNewBizObj() {
            // The base factory is not called, so the new observer gets only a fresh id.
            IBizObj obj = App.bizObjMgr.create("NotificationObserver");
            obj.put("id", new Swaf.BGuid.Guid());
            return obj;
        }
    }
}
