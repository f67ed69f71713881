/*
 * Wires getValidUserGroupsForPaymentProcessor to the list, getCompanyUserGroups to the master list
 * and setPaymentProcessorUserGroups to checked-state changes. Edit rights come from the
 * principal's AppFunctions.ManageProducts privilege.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Gui;

namespace eComPayment.Gui
{
    public class UserGroupPaymentProcessorsBizProc : BaseBusinessProcess
    {
        public UserGroupPaymentProcessorsBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        /// <summary>
        /// Configures which rules should be used for which actions.
        /// </summary>
        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getValidUserGroupsForPaymentProcessor";
            m_getMasterBizObjListRule = "getCompanyUserGroups";
            m_bizObjListCheckedChangedRule = "setPaymentProcessorUserGroups";
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); }
        }
    }

}
