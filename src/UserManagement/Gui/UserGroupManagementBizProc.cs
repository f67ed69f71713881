/*
 * Manages a company's user groups through the list, detail, update and delete rules named in
 * setupRuleNames. Editing requires the current principal's AppFunctions.ManageUsers privilege.
 */
using Swaf.Security;
using Swaf.Gui;
using Swaf.Container;

namespace UserManagement.Gui
{
    public class UserGroupManagementBizProc : BaseBusinessProcess
    {
        public UserGroupManagementBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getCompanyUserGroups";
            m_deleteBizObjRule = "deleteGroup";
            m_updateBizObjRule = "updateGroup";
            m_getBizObjDetailsRule = "getUserGroupDetails";
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                // The principal's privilege for this function is returned as-is, so it sets what
                // the group screens allow.
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageUsers");
            }
        }
    }
}
