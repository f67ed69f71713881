/*
 * Declares the outcomes of a login check and a manager contract that is told when users, security
 * principals, user groups and application functions change. It also lists application functions
 * overall or for one company.
 */
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.BGuid;
using Swaf.Security;


namespace UserLogin
{
    public enum UserLoginResult
    {
        ValidUserPassword,
        InvalidUserPassword,
        UserCompanyDisabled,
        UserAccountDisabled
    }

    public interface IUserLoginManager
    {
        // login or application sinario functions
        void userGroupUpdated(IBizObj group);
        void userGroupDeleted(IBizObj group);
        /// <summary>
        /// Unlike the other notifications, this one returns a business object.
        /// </summary>
        IBizObj userActive(IBizObj user, IBizObjList userGroups);                                            
        void userUpdated(IBizObj user, IBizObjList userGroups);
        void principalActive(ISecurityPrincipal principal);
        void userDeactive(IBizObj user);
        void principalDeactive(ISecurityPrincipal principal);
        
        void appFunctionAdded(string appFunctionGroupId, IBizObj appFunction);
        /// <summary>
        /// Overload that also ties the added application function to one company's id.
        /// </summary>
        void appFunctionAdded(string appFunctionGroupId, IBizObj appFunction, Swaf.BGuid.Guid companyId);
        void appFunctionRemoved(IBizObj appFunction);        
        IBizObjList AppFunctions { get; }
        /// <summary>
        /// Company-scoped counterpart of AppFunctions, keyed by a Swaf.BGuid.Guid.
        /// </summary>
        IBizObjList getCompanyAppFunctions(Swaf.BGuid.Guid companyId);
    }
}
