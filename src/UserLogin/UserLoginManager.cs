using System.Collections;

using Swaf;
using Swaf.BizObj;
using Swaf.Config;
using Swaf.Security;

namespace UserLogin
{
    /// <summary>
    /// The application's IUserLoginManager (appData "sysObjs-UserLogin"): the signed-in users with
    /// their groups, and the app functions known to the site and to each company.
    /// </summary>
    public class UserLoginManager : IUserLoginManager, IConfigPartner
    {
        /// <summary>
        /// Shared by the request threads; both maps are synchronized Hashtables, but
        /// check-then-create sequences still take their own lock.
        /// </summary>
        protected IApplication m_app;
        /// <summary>
        /// Keyed by the user's id, so a later userActive for the same id replaces the earlier
        /// entry.
        /// </summary>
        protected IDictionary m_activeUsers = Hashtable.Synchronized(new Hashtable());
        protected IDictionary m_companyAppFunctions = Hashtable.Synchronized(new Hashtable());
        protected IBizObjList m_appFunctions;

        public UserLoginManager(IApplication app)
        {
            m_app = app;
        }

        /// <summary>
        /// The app functions the modules name in the config are added to the site's list:
        /// &lt;AppFunctionGroup id="module"&gt;&lt;AppFunction id="..." description="..." /&gt;&lt;/AppFunctionGroup&gt;.
        /// </summary>
        public void registerForConfig(IConfigManager config)
        {
            // The group handler stores its id in the config context in executeBefore, and the
            // nested AppFunction handler reads it back from there.
            config.registerHandler("...<AppFunctionGroup>", new AppFunctionConfigHandler(this, true));
            config.registerHandler("...<AppFunctionGroup> <AppFunction>", new AppFunctionConfigHandler(this, false));
        }

        public void checkConfigStatus() { }

        protected class AppFunctionConfigHandler : ConfigHandler
        {
            protected UserLoginManager m_mgr;
            protected bool m_isGroup;

            public AppFunctionConfigHandler(UserLoginManager mgr, bool isGroup)
            {
                m_mgr = mgr;
                m_isGroup = isGroup;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                if (m_isGroup)
                    configInfo.Context["appFunctionGroup"] = configInfo.getAttribute("id");
                else
                {
                    IBizObj appFunction = m_mgr.m_app.bizObjMgr.create("AppFunction");
                    appFunction.put("id", configInfo.getAttribute("id"));
                    // A missing description is stored as an empty string, not left unset.
                    appFunction.put("description", configInfo.getAttribute("description", ""));
                    m_mgr.appFunctionAdded((string)configInfo.Context["appFunctionGroup"], appFunction);
                }
            }
        }

        public void userGroupUpdated(IBizObj group)
        {
            // Snapshot of the values, so users logging in or out meanwhile do not break the
            // enumeration.
            foreach (IBizObj user in new ArrayList(m_activeUsers.Values))
            {
                IBizObjList groups = user.get("groups") as IBizObjList;
                for (int i = 0; groups != null && i < groups.numElements; i++)
                    if (groups[i].get("id").Equals(group.get("id")))
                    {
                        // Replaced at the same index so the group order is kept; every entry with
                        // a matching id is replaced.
                        groups.removeAt(i);
                        ((IList)groups).Insert(i, group);
                    }
            }
        }

        public void userGroupDeleted(IBizObj group)
        {
            foreach (IBizObj user in new ArrayList(m_activeUsers.Values))
            {
                IBizObjList groups = user.get("groups") as IBizObjList;
                for (int i = 0; groups != null && i < groups.numElements; i++)
                    if (groups[i].get("id").Equals(group.get("id")))
                        groups.removeAt(i--);
            }
        }

        public IBizObj userActive(IBizObj user, IBizObjList userGroups)
        {
            user.put("groups", userGroups);
            // The rules work in the active company (BaseBizRules.ActiveCompanyId): the user's own until switched.
            if (!user.isFieldSet("activeCompanyId"))
                user.put("activeCompanyId", user.get("companyId"));
            m_activeUsers[user.get("id")] = user;
            return user;
        }

        public void userUpdated(IBizObj user, IBizObjList userGroups)
        {
            // Only users currently signed in are updated; for anyone else this does nothing.
            IBizObj active = m_activeUsers[user.get("id")] as IBizObj;
            if (active != null)
                active.put("groups", userGroups);
        }

        public void principalActive(ISecurityPrincipal principal)
        {
            // The app the login rule runs in: the session's, not the global app every new session copies.
            Application.currentApp.securityMgr.currentPrincipal = principal;
        }

        public void userDeactive(IBizObj user)
        {
            m_activeUsers.Remove(user.get("id"));
        }

        public void principalDeactive(ISecurityPrincipal principal)
        {
            // Principals whose additionalInfo is not a user object leave the active users
            // unchanged.
            if (principal.additionalInfo is IBizObj)
                userDeactive((IBizObj)principal.additionalInfo);
        }

        public void appFunctionAdded(string appFunctionGroupId, IBizObj appFunction)
        {
            // The group id is not used; the site list gets its own copy of the function.
            AppFunctions.insertNewMakeCopy(appFunction);
        }

        public void appFunctionAdded(string appFunctionGroupId, IBizObj appFunction, Swaf.BGuid.Guid companyId)
        {
            // A null company means the function belongs to the site list.
            if (companyId == null)
                appFunctionAdded(appFunctionGroupId, appFunction);
            else
                lock (m_companyAppFunctions)
                {
                    IBizObjList list = m_companyAppFunctions[companyId] as IBizObjList;
                    if (list == null)
                        m_companyAppFunctions[companyId] = list = m_app.bizObjMgr.createList("AppFunction");
                    list.insertNewMakeCopy(appFunction);
                }
        }

        public void appFunctionRemoved(IBizObj appFunction)
        {
            // Removed by id from every company's list and from the site list.
            foreach (IBizObjList list in new ArrayList(m_companyAppFunctions.Values))
                removeFrom(list, appFunction);
            removeFrom(AppFunctions, appFunction);
        }

        protected void removeFrom(IBizObjList list, IBizObj appFunction)
        {
            for (int i = 0; i < list.numElements; i++)
                if (list[i].get("id").Equals(appFunction.get("id")))
                    list.removeAt(i--);
        }

        public IBizObjList AppFunctions
        {
            get
            {
                // Created lazily under a lock so concurrent first callers share one list.
                lock (this)
                    if (m_appFunctions == null)
                        m_appFunctions = m_app.bizObjMgr.createList("AppFunction");
                return m_appFunctions;
            }
        }

        /// <summary>The site's app functions plus those added for the company.</summary>
        public IBizObjList getCompanyAppFunctions(Swaf.BGuid.Guid companyId)
        {
            // A fresh list of copies on each call, so callers can change it without touching the
            // stored lists.
            IBizObjList rvalue = m_app.bizObjMgr.createList("AppFunction");
            foreach (IBizObj appFunction in AppFunctions)
                rvalue.insertNewMakeCopy(appFunction);
            IBizObjList companyList = companyId == null ? null : m_companyAppFunctions[companyId] as IBizObjList;
            if (companyList != null)
                foreach (IBizObj appFunction in companyList)
                    rvalue.insertNewMakeCopy(appFunction);
            return rvalue;
        }
    }
}
