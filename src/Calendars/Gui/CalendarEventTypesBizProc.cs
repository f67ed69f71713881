/*
 * Edits the event types of one calendar, the one whose id is in the process state under "pid", as
 * a list that ends in a blank row for adding new types. Every user gets Add as the edit privilege.
 */
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;

namespace Calendars.Gui
{
    /// <summary>Editing calendar event types.</summary>
    public class CalendarEventTypesBizProc : BaseBusinessProcess {
        public CalendarEventTypesBizProc(ActiveBizProc procState) : base(procState) {
        }

        protected override void setupRuleNames() {
            m_getBizObjListRule = "getCalendarEventTypes";
            m_updateBizObjRule = "updateCalendarEventType";
            m_deleteBizObjRule = "deleteCalendarEventType";
        }

		public override Privileges CurrentEditPrivilege {get {return Privileges.Add;}}

        protected override void getBizObjList() {
            base.getBizObjList();
            // A blank row is appended only when the loaded list is empty or its last row is
            // already saved, so repeated loads do not stack blanks. A null list is left alone.
            if(m_bizobjs != null && (m_bizobjs.Count == 0 || (m_bizobjs.Count > 0 && !m_bizobjs[m_bizobjs.Count -1].isNew))) {
                m_bizobjs.Add(createNewBizObj());
            }
        }

        public override IBizObj createNewBizObj() {
            IBizObj obj = base.createNewBizObj();
            obj.put("id", new Swaf.BGuid.Guid());
            obj.put("calendarId", this.m_procState.get("pid"));
            return obj;
        }

        protected override string BizObjTypeName {get {return "CalendarEventType";}}
        /// <summary>
        /// The list rule is called for any parent id.
        /// </summary>
        protected override bool shouldCallGetBizObjListRule(object parentBizObjId) {return true;}
    }
}
