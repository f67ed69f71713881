/*
 * Declares a delegate type for handlers that receive a company business object.
 */
using Swaf.Gui;

namespace UserManagement.Gui
{
    public delegate void CompanyManagementHandler(Swaf.BizObj.IBizObj company);
}
