/*
 * Adds a sendMailMerge action to article management that passes the stored contact filter and the
 * current object to the processMailMerge rule.
 */
using Swaf;
using Swaf.Security;
using Swaf.Gui;
using Articles.Gui;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Call;


namespace Contacts.Gui
{
    public class ContactMailMergeBizProc : ArticleManagementBizProc
    {
        public ContactMailMergeBizProc(ActiveBizProc procState) :
            base(procState)
        {

        }

        protected override void setupActions()
        {
            base.setupActions();
            Actions.addAction(new GenericAction("sendMailMerge", true, mailMerge, this));
        }

        protected virtual void mailMerge()
        {
            object crit = m_procState.get("contactFilterSort");
            FlexiMap criteria = new FlexiMap();
            criteria.put("criteria", crit);
            criteria.put("mail", this.CurrentBizObj);
            criteria.put("listDetailLevel", DetailLevel.fullDetails);
            // Runs through executeAsync, so the action returns without waiting and reads no
            // result; the criteria map carries the filter, the mail object and full detail level.
            App.ruleMgr.executeAsync("processMailMerge", null, null, criteria);
        }

    }
}
