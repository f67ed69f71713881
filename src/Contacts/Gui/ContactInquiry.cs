/*
 * Business process for contact inquiries; saving runs the addContactInquiry rule.
 */
using Swaf;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;

namespace Contacts.Gui
{
    public class ContactInquiry : Swaf.Gui.BaseBusinessProcess
    {
        #region constructors
        public ContactInquiry(ActiveBizProc procState) : base(procState) { }
        #endregion

        /// <summary>
        /// Returns Edit combined with ReadOnly whatever the current user is.
        /// </summary>
        public override Privileges CurrentEditPrivilege
        {
            get { return (Privileges.Edit | Privileges.ReadOnly); }
        }

        protected override void setupRuleNames()
        {
            this.m_updateBizObjRule = "addContactInquiry";
        }

    }
}
