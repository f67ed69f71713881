/*
 * Reuses the contact-management process unchanged, except that editing requires the principal's
 * AppFunctions.ManageProfile privilege.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Swaf.Gui;

namespace Contacts.Gui
{
    public class ProfileContactEditBizProc: ContactManagementBP
    {
        // 1. Create new object
        public ProfileContactEditBizProc(ActiveBizProc procState): base(procState)
        {}

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageProfile");
            }
        }
    }
}
