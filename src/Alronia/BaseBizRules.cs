/*
 * Gives derived business rule classes static shortcuts to the logged-in user's business object and
 * its company ids, read from the current principal's additional info. Each getter re-reads the
 * principal on every access and yields null when no user is present. The active company is fetched
 * through the getCachedCompanyInfo rule.
 */
using System;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

using UserLogin;
using Guid = Swaf.BGuid.Guid;

namespace Alronia
{
	/// <summary>
	/// Alronia Bis rule classes.
	/// </summary>
    public class BaseBizRules : Swaf.BizRule.BaseBizRule
    {
        protected static IUserLoginManager LoginMgr { get { return (IUserLoginManager)App.appData.get("sysObjs-UserLogin"); } }

        protected static IBizObj CurrentUser { get { return CurrentPrincipal == null ? null : (IBizObj)CurrentPrincipal.additionalInfo; } }
        protected static Guid CurrentCompanyId { get { return CurrentUser == null ? null : (Guid)CurrentUser.get("companyId"); } }
        protected static Guid ActiveCompanyId 
        { 
            get 
            { 
                return CurrentUser == null ? null : (Guid)CurrentUser.get("activeCompanyId"); 
            } 
            
            set 
            { 
                // Requires a current user, because the getter's null check is not repeated here.
                CurrentUser.put("activeCompanyId", value); 
            }
        }

        protected static IBizObj ActiveCompany
        {
            get { return ActiveCompanyId == null ? null : App.ruleMgr.execute("getCachedCompanyInfo", ActiveCompanyId).CallResults as IBizObj; }
        }
    }

}
