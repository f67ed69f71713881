/*
 * Implements the user-login business rules: choosing the company for a request from a view name,
 * host name or path, logging users in (anonymous, password, remember-me id) and out, and reading
 * users, companies, privileges and login statistics. Rules call each other by name through
 * context.RuleGroup.execute or app.ruleMgr.execute, and reach storage through app.appData keys
 * such as "DA.UserLogin.*". Every login path ends in loginUserAdvanced, which validates or reloads
 * the user, checks the company, builds the principal, records activity and may update session
 * state, in that order. Shared state lives in app.appData (per-company cache, host-name map,
 * userLoginOptions) and app.sessionData.
 */
using SC = System.Collections;
using SD = System.Data;
using System;
using System.Security;
using System.Security.Principal;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Call;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Logging;
using Swaf.Security;
using BGuid = Swaf.BGuid;

using Alronia;

namespace UserLogin
{
    /// <summary>
    /// Rule methods take (app, context, ...) and return the rule result; ActiveCompanyId,
    /// ActiveCompany and CurrentUser are used here without being declared in this class.
    /// </summary>
    public class BusinessRules : Alronia.BaseBizRules
    {
        /// <summary>
        /// Works out which company a view belongs to and, if it is not the active company, logs in
        /// that company's anonymous user. Returns true whenever a switch was attempted, whether or
        /// not the login succeeded.
        /// </summary>
        public bool checkCurrentUserAgainstUiViewName(IApplication app, IRuleContext context, string uiViewName)
        {
            bool rvalue = false;
            // A null uiViewName throws here. Only a name with at least three parts carries a
            // company short name: "acme_home_main" gives "acme", while "home_main" has two parts
            // and falls back to the root company.
            string[] uiViewParts = uiViewName.Split('_');
            IBizObj urlCompany = null;
            IResults results;

            if (uiViewParts.Length > 2)
            {
                string companyShortName = uiViewParts[0];
                // The result is null when no company has that short name, and then no switch
                // happens.
                urlCompany = context.RuleGroup.execute("getCompanyByShortName", companyShortName).CallResults as IBizObj;
                app.Log.println(LoggingLevels.Low, "checkCurrentUserAgainstUiViewName-a:{0}:{1},{2}", uiViewName, companyShortName, urlCompany == null);
            }
            else
            {
                // The option is cast directly, so a value of another type throws
                // InvalidCastException.
                BGuid.Guid urlCompanyId = (BGuid.Guid)app.appData.get("userLoginOptions.rootCompanyId");
                // Goes through the cache rule so repeated views do not reload the root company.
                urlCompany = context.RuleGroup.execute("getCachedCompanyInfo", urlCompanyId).CallResults as IBizObj;
                app.Log.println(LoggingLevels.Low, "checkCurrentUserAgainstUiViewName-b:{0}:{1}", uiViewName, urlCompany == null);
            }

            /// Specify Anonymous User.
            IResults userResults = null;

            /// Check the company the request is coming from versus the currently logged in company flag
            /// If they differ then login the anonymous user of that company.
            rvalue = urlCompany != null && ActiveCompanyId.CompareTo(urlCompany.get("id")) != 0;
            // True only when a company was found and its id differs from ActiveCompanyId.
            if (rvalue)
            {
                // The login result is used only for the log line below, so a failed login still
                // leaves rvalue true.
                userResults = context.RuleGroup.execute("loginAnonymousUser", urlCompany.get("id"));

                if (userResults != null)
                    if (userResults.CallResults is LoginResult)
                    {
                        LoginResult login = ((LoginResult)userResults.CallResults);

                        app.Log.println(LoggingLevels.Low, "checkCurrentUserAgainstUiViewName-c:{0}:{1}:{2}", uiViewName, ActiveCompany.get("shortName"), urlCompany.get("shortName"));
                    }
            }
            // The return value reports the company mismatch, not the outcome of the anonymous
            // login.
            return rvalue;
        }

        public IBizObj getCurrentUser(IApplication app, IRuleContext context)
        {
            return CurrentUser;
        }

        /// <summary>
        /// The same template name is returned for every user.
        /// </summary>
        public string getUserTemplateName(IApplication app, IRuleContext context, IBizObj user)
        {
            return "UserManagement.AspNet.UserDetailDisplay";
        }

        /// <summary>
        /// Runs the anonymous login at session start unless the session flag "DontLoginAnonUser" is
        /// true; the null company lets loginAnonymousUser resolve the company itself.
        /// </summary>
        public void sessionStartLoginAnonUser(IApplication app, IRuleContext context)
        {
            if (!Cmn.IsTrue(app.sessionData.get("DontLoginAnonUser")))
                app.ruleMgr.execute("loginAnonymousUser", null);
        }

        /// <summary>
        /// Resolves a company in this order: the argument, session "companyId", then the company
        /// matched from the session's first URL. Loads that company's anonymous account and signs
        /// it in without a password check. Returns null when no company can be found; throws
        /// UserLoginException for every failure, wrapping any other exception.
        /// </summary>
        public LoginResult loginAnonymousUser(IApplication app, IRuleContext context, BGuid.Guid companyId)
        {
            try
            {
                if (companyId == null)
                    companyId = app.sessionData["companyId"] as BGuid.Guid;

                /// still null? Attempt to determine the company from the host name being accessed.
                if (companyId == null)
                {
                    // sessionData["firstUrl"] is passed as the Uri argument of
                    // getCompanyFromDomainName; a null result or a null CallResults leaves
                    // companyId null.
                    IResults results = context.RuleGroup.execute(context, "getCompanyFromDomainName", app.sessionData["firstUrl"]);

                    CompanyDomainInfo dmn = results.CallResults as CompanyDomainInfo;
                    if (dmn != null)
                        companyId = dmn.Company.get("id") as BGuid.Guid;
                }

                // No company means no anonymous login, and the caller gets null rather than an
                // exception.
                if (companyId == null) return null;

                FlexiMap parameters = new FlexiMap();
                parameters.put("id", companyId);

                // Each company needs a default anonymous account; a missing one is treated as an
                // error.
                IBizObj anonUser = app.appData.get("DA.UserLogin.GetAnonymousInfo", parameters) as IBizObj;
                if (anonUser == null)
                    throw new UserLoginException("Error executing anonymous login. No default anonymous account exist.");

                // companyId is non-null by this point, so restablishSession is true and
                // loginUserAdvanced loads the user by name only, without checking a password.
                IResults results2 = app.ruleMgr.execute("loginUserAdvanced", anonUser, companyId != null);
                if (results2.ExceptionInfo != null)
                    throw new UserLoginException("error executing loginUser bizrule", results2.ExceptionInfo);

                return results2.CallResults as LoginResult;
            }
            catch (UserLoginException ule)
            {
                // UserLoginException passes through unwrapped; other exceptions are wrapped below.
                throw ule;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing UserLogin.setupAnonUser", ex);
            }
        }

        /// <summary>
        /// An authenticated user will come into this biz rule
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public LoginResult loginUser(IApplication app, IRuleContext context, IBizObj user)
        {
            // Password login: restablishSession false makes loginUserAdvanced validate the
            // credentials. A remember-me id is created only when the password was valid and the
            // user object has "setupRememberMe" set.
            IResults results2 = context.RuleGroup.execute(context, "loginUserAdvanced", user, false);
            LoginResult rvalue = results2.CallResults as LoginResult;
            if (rvalue != null &&
                rvalue.UserLoginResultInfo == UserLoginResult.ValidUserPassword &&
                Cmn.IsTrue(user.get("setupRememberMe")))
            {
                // Expiry is computed from the active company's settings after login.
                DateTime expireDate = calculateRememberMeExpireDate();

                // Takes the id from CurrentUser, not from the user argument.
                results2 = context.RuleGroup.execute(context, "createRememberMeId",
                    CurrentUser.get("id"),
                    expireDate);

                string rememberMeId = results2.CallResults as string;
                // The LoginResult keeps no remember-me data when the rule returns a null or empty
                // id.
                if (!Cmn.IsEmpty(rememberMeId))
                {
                    rvalue.RememberMeId = rememberMeId;
                    rvalue.RememberMeExpiresOn = expireDate;
                }
            }

            return rvalue;
        }

        /// <summary>
        /// Remember-me lifetime in days: 30 unless the company setting is above zero. A setting of
        /// 0 gives now + 30 days, a setting of 7 gives now + 7 days. The setting is unboxed as int,
        /// so it must be present and an int.
        /// </summary>
        protected DateTime calculateRememberMeExpireDate()
        {
            int days = 30; // default

            if ((int)ActiveCompany.get("settings.rememberMeTimoutInDays") > 0)
                days = (int)ActiveCompany.get("settings.rememberMeTimoutInDays");

            // Uses local time, as loginUserWithRememberMeId does when it compares with "now".
            return DateTime.Now + new TimeSpan(days, 0, 0, 0);
        }

        /// <summary>
        /// Stores a new remember-me id of the user (the browser keeps it as cookie "remMe") until expireDate.
        /// </summary>
        public string createRememberMeId(IApplication app, IRuleContext context, BGuid.Guid userId, DateTime expireDate)
        {
            FlexiMap info = new FlexiMap();
            // A fresh Guid in "N" format, 32 hex digits without hyphens, is the remember-me id.
            info.put("id", Guid.NewGuid().ToString("N"));
            info.put("userId", userId);
            info.put("expireDate", expireDate);
            app.appData.put("DA.UserLogin.AddRememberMeId", info);
            // Returns the id that was stored, so the caller can hand it to the browser.
            return (string)info.get("id");
        }

        /// <summary>
        /// Signs in the user a remember-me id belongs to, while the id has not expired.
        /// </summary>
        public LoginResult loginUserWithRememberMeId(IApplication app, IRuleContext context, string rememberMeId)
        {
            FlexiMap search = new FlexiMap();
            search.put("id", rememberMeId);
            // Passing the current time lets the data access reject ids whose expireDate has
            // passed.
            search.put("now", DateTime.Now);
            IBizObj user = app.appData.get("DA.UserLogin.GetRememberMeUser", search) as IBizObj;
            // An unknown or expired id yields a new, unfilled LoginResult instead of an exception.
            if (user == null)
                return new LoginResult();

            // restablishSession true: the stored id stands in for the password, so the user is
            // reloaded by name only.
            IResults results = context.RuleGroup.execute(context, "loginUserAdvanced", user, true);
            if (results.ExceptionInfo != null)
                throw new UserLoginException("Error executing loginUserWithRememberMeId bizrule", results.ExceptionInfo);
            return results.CallResults as LoginResult;
        }

        /// <summary>
        /// Forgets every remember-me id of the user (on logoff).
        /// </summary>
        public void deleteRememberMeId(IApplication app, IRuleContext context, BGuid.Guid userId)
        {
            FlexiMap info = new FlexiMap();
            info.put("userId", userId);
            // The delete is keyed only by userId, so every remember-me id of that user goes at
            // once.
            app.appData.put("DA.UserLogin.DeleteRememberMeIds", info);
        }

        /// <summary>
        /// User info passed to this bizrule has not been checked (i.e. correct login, password...)
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public LoginResult loginUserAdvanced(IApplication app, IRuleContext context, IBizObj user, bool restablishSession)
        {
            // Full login for a user object that has not been checked yet. A "name@shortName" user
            // name picks the company. The user is then validated by password (restablishSession
            // false) or reloaded by name (true). The result is InvalidUserPassword,
            // UserAccountDisabled, UserCompanyDisabled or ValidUserPassword, and only the last
            // activates the user. Throws UserLoginException for every failure.
            try
            {
                System.Diagnostics.Debug.Assert(user != null);

                IBizObj company = null;
                IResults results;

                // A null userName throws here and is wrapped by the catch below.
                string userName = user.get("userName").ToString();
                int indexAt = userName.IndexOf('@');
                if (indexAt != -1)
                {
                    // Example: "jane@acme" becomes userName "jane", and "acme" is looked up as a
                    // company. The name is stripped even when no company matches.
                    user.put("userName", userName.Substring(0, indexAt));

                    string companyShortName = userName.Substring(indexAt + 1);
                    results = app.ruleMgr.execute("getCompanyByShortName", companyShortName);
                    company = results.CallResults as IBizObj;
                    // When the suffix matches no company, companyId stays as passed in or falls
                    // back to the active company below.
                    if (company != null)
                        user.put("companyId", company.get("id"));
                }

                // An explicit companyId, or one set from the suffix, takes precedence over the
                // active company.
                if (user.get("companyId") == null)
                    user.put("companyId", ActiveCompanyId);

                // From here on user is the stored record, or null when no user matched.
                if (restablishSession)
                    user = (IBizObj)app.appData.get("DA.UserLogin.GetUserFromUserNameOnly", user);
                else
                    user = (IBizObj)app.appData.get("DA.UserLogin.ValidateUser", user);

                LoginResult rvalue = new LoginResult();

                if (user != null)
                {
                    // A disabled account is flagged but the company is still loaded; the
                    // activation block below is then skipped.
                    if (!(bool)user.get("enable"))
                        rvalue.UserLoginResultInfo = UserLoginResult.UserAccountDisabled;

                    // company is still null when there was no "@" suffix or the suffix matched
                    // nothing.
                    if (company == null)
                    {
                        results = app.ruleMgr.execute("getCompany",
                            user.get("companyId"));

                        if (results.ExceptionInfo != null)
                            throw new UserLoginException("loginUser bizRule Error.", results.ExceptionInfo);

                        System.Diagnostics.Debug.Assert(results.CallResults is IBizObj);

                        company = results.CallResults as IBizObj;
                    }

                    // When the account is disabled, or no company could be loaded, the result
                    // stays as set so far.
                    if (rvalue.UserLoginResultInfo != UserLoginResult.UserAccountDisabled && company != null)
                    {
                        results = app.ruleMgr.execute("companyIsActive",
                            company.get("id"),
                            company.get("parentId"));
                        // Failures of the called rule come back in ExceptionInfo rather than being
                        // thrown, so they are turned into exceptions here.
                        if (results.ExceptionInfo != null)
                            throw new UserLoginException("loginUser.companyIsActive bizrule call error.", results.ExceptionInfo);
                        System.Diagnostics.Debug.Assert(results.CallResults is Boolean);

                        // companyIsActive is true only when its query returns no rows.
                        if (!(bool)results.CallResults)
                            rvalue.UserLoginResultInfo = UserLoginResult.UserCompanyDisabled;
                        else
                        {
                            // The company's anonymousId marks its anonymous account, so
                            // "authenticated" is false exactly for that user.
                            bool isAnon = user.get("id").Equals(company.get("anonymousId"));
                            user.put("authenticated", !isAnon);

                            FlexiMap userMap = new FlexiMap();
                            userMap.put("userId", user.get("id"));
                            // Direct cast: a null group list makes the Add below throw, and the
                            // exception is wrapped.
                            IBizObjList groups = (IBizObjList)app.appData.get("DA.UserLogin.GetUserUserGroups", userMap);

                            userMap.put("id", user.get("id"));
                            IBizObj privilages = app.appData.get("DA.UserLogin.GetUserPrivileges", userMap) as IBizObj;
                            // The user's own privileges are appended to the group list, so they
                            // are treated like one more group.
                            if (privilages != null)
                                groups.Add(privilages);

                            IUserLoginManager userLoginMgr = (IUserLoginManager)app.appData.get("sysObjs-UserLogin");
                            // The object returned by userActive, not the loaded one, goes into the
                            // principal.
                            user = userLoginMgr.userActive(user, groups);
                            // createPrinciple also sets the current principal and fills its
                            // resource sets.
                            userLoginMgr.principalActive(createPrinciple(user));

                            rvalue.UserLoginResultInfo = UserLoginResult.ValidUserPassword;

                            // Runs after the principal is created, since updateUserActivity reads
                            // the current principal's additionalInfo.
                            app.ruleMgr.execute("updateUserActivity");

                            // Only invoke this biz rule if creating a new session.
                            if (!restablishSession && ((IRuleManagerEx)app.ruleMgr).getRuleInfo("updateSessionState", false) != null)
                            {
                                // updateSessionState is optional: it runs only for a new session
                                // and only when a rule with that name is registered.
                                app.ruleMgr.execute("updateSessionState",
                                    false);
                            }
                        }
                    }
                }
                else
                {
                    // No stored user matched: wrong name or password, or no user with that name.
                    rvalue.UserLoginResultInfo = UserLoginResult.InvalidUserPassword;
                }

                return rvalue;
            }
            catch (UserLoginException ule)
            {
                throw ule;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing UserLogin.setupAnonUser", ex);
            }
        }

        /// <summary>
        /// Checks a name and password against the company that owns domainName and returns that
        /// company's short name, or null when either the company or the credentials do not match.
        /// domainName must parse as an absolute URI, because new Uri throws otherwise and nothing
        /// here catches it.
        /// </summary>
        public string validateUserLogin(IApplication app, IRuleContext context, string domainName, string userId, string password)
        {
            string rvalue = null;

            IResults results = context.RuleGroup.execute(context, "getCompanyFromDomainName", new Uri(domainName));
            CompanyDomainInfo info = results.CallResults as CompanyDomainInfo;
            // getCompanyFromDomainName returns null when its data access fails, and then the check
            // fails too.
            if (info != null)
            {
                IBizObj user = app.bizObjMgr.create("User");
                user.put("userName", userId);
                user.put("password", password);
                user.put("companyId", info.Company.get("id"));

                // Uses the same password-validating query as a normal login, but makes no login.
                user = (IBizObj)app.appData.get("DA.UserLogin.ValidateUser", user);
                if (user != null)
                    rvalue = (string)info.Company.get("shortName");
            }

            return rvalue;
        }

        /// <summary>
        /// This function checks that email address is not used by a current user
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="email"></param>
        public bool isEmailUnique(IApplication app, IRuleContext context, string email)
        {
            // Uniqueness is checked only within the active company, because getUserFromEmail
            // filters by ActiveCompanyId.
            IBizObj user = getUserFromEmail(app, context, email);

            return (user == null);
        }

        public IBizObj getUserFromEmail(IApplication app, IRuleContext context, string email)
        {
            FlexiMap parameters = new FlexiMap();
            // Scoped to ActiveCompanyId, so the same address may exist under another company.
            parameters.put("companyId", ActiveCompanyId);
            parameters.put("email", email);

            return app.appData.get("DA.UserLogin.GetUserFromEmailAddressOnly", parameters) as IBizObj;
        }

        public bool isUserNameUnique(IApplication app, IRuleContext context, string userName)
        {
            // True when no user of the active company has this user name.
            IBizObj user = getUserFromUserName(app, context, userName);

            return (user == null);
        }

        /// <summary>
        /// Looks the name up within the active company only.
        /// </summary>
        public IBizObj getUserFromUserName(IApplication app, IRuleContext context, string userName)
        {
            FlexiMap parameters = new FlexiMap();
            parameters.put("companyId", ActiveCompanyId);
            parameters.put("userName", userName);

            return app.appData.get("DA.UserLogin.GetUserByLogin", parameters) as IBizObj;
        }

        /// <summary>
        /// Loads user details and the user's contact. The contact rule runs asynchronously while
        /// the details query runs, and its result is joined afterwards. A missing user throws
        /// BaseException; a failed contact rule rethrows its exception; an empty contact result
        /// marks the existing contact object as new.
        /// </summary>
        public IBizObj getUser(IApplication app, IRuleContext context, BGuid.Guid userId)
        {
            try
            {
                object[] parameters = new object[] { userId };
                // The contact lookup starts first so that it overlaps with the details query
                // below.
                IRuleGroup group = app.ruleMgr.executeAsync(context, "getContactDetail"
                    , null, String.Empty, parameters);

                FlexiMap searchMap = new FlexiMap();
                searchMap.put("userId", userId);
                IBizObj user = app.appData.get("DA.UserLogin.GetUserDetails", searchMap) as IBizObj;
                // This BaseException passes through the catch unwrapped.
                if (user == null)
                    throw new BaseException("Unable to find user with provided id");

                // The contact result is read only after the asynchronous group has finished.
                group.waitForCompletion(false);
                if (group.getCallResults(0) != null &&
                    group.getCallResults(0) is IBizObj)
                    user.put("contact", group.getCallResults(0) as IBizObj);
                else
                {
                    // The async rule's exception is rethrown; a BaseException passes through, any
                    // other kind is wrapped below.
                    if (group.getExceptionInfo(0) != null)
                        throw group.getExceptionInfo(0);
                    else
                        (user.get("contact") as IBizObj).isNew = true;
                }

                return user;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BaseException("Error executing getUser bizrule", ex);
            }
        }

        /// <summary>
        /// Deactivates the current principal. Unless the session is ending, it then logs in the
        /// anonymous user of the same company, so the session carries on as a visitor of that
        /// company.
        /// </summary>
        public void logoffUser(IApplication app, IRuleContext context, bool sessionEnd)
        {
            IUserLoginManager userLoginMgr = (IUserLoginManager)app.appData.get("sysObjs-UserLogin");
            ISecurityPrincipal principal = BaseBizRule.CurrentPrincipal;
            userLoginMgr.principalDeactive(principal);

            if (!sessionEnd)
                app.ruleMgr.execute("loginAnonymousUser", principal.additionalInfo.get("companyId"));
        }

        public void sessionLogoffUser(IApplication app, IRuleContext context, IApplication sessionApp)
        {
            // Passes sessionEnd true so that no anonymous login follows at the end of a session.
            logoffUser(app, context, true);
        }

        /// <summary>
        /// Records this session's activity. It first updates the row for app.sessionId, and inserts
        /// a new login row only when the update touched no rows. It does nothing without a user
        /// object in the current principal or without session "browserInfo". Any exception is
        /// caught and discarded, so the caller never sees a failed write.
        /// </summary>
        public void updateUserActivity(IApplication app, IRuleContext context)
        {
            try
            {
                // One UTC timestamp serves as both loginTime and lastAccessTime of a new row.
                DateTime utcNow = DateTime.UtcNow;

                IBizObj user = app.securityMgr.currentPrincipal.additionalInfo as IBizObj;
                if (user == null || app.sessionData.get("browserInfo") == null)
                    return;

                IBizObj userLogin = app.bizObjMgr.create("UserLogin");
                userLogin.put("sessionId", app.sessionId);
                userLogin.put("user", user);
                userLogin.put("loginTime", utcNow);
                userLogin.put("lastAccessTime", utcNow);
                // "authenticated" is set in loginUserAdvanced; anonUser is its inverse.
                userLogin.put("anonUser", !(bool)user.get("authenticated"));
                userLogin.put("browserInfo", app.sessionData.get("browserInfo"));

                string referrer = app.sessionData.get("referrer") as string;
                // A missing referrer is stored as an empty string, never null.
                if (referrer == null) referrer = "";

                userLogin.put("referrer", referrer);
                userLogin.put("userIPAddresses", app.sessionData.get("userIP"));

                // The update returns the number of affected rows; 0 means this session has no row
                // yet.
                int affected = (int)app.appData.get("DA.UserLogin.UpdateUserLastAccess", userLogin);
                if (affected == 0)
                    app.appData.put("DA.UserLogin.AddNewUserLogin", userLogin);
            }
            catch { }
        }

        /// <summary>
        /// Merges the app-function privileges of all the user's groups into one list with one entry
        /// per function id, keeping the highest privilege value. Example: group A grants id X at 2
        /// and group B grants X at 5, giving one X entry at 5. Each entry gets depth 1. Every
        /// privilege is matched by a linear scan of the list built so far.
        /// </summary>
        public IBizObjList getUserAppFunctionPrivilages(IApplication app, IRuleContext context, IBizObj user)
        {
            // Starts from an empty "AppFunction" list, so only functions granted by some group
            // appear in the result.
            IBizObjList rvalue = BaseBizRule.App.bizObjMgr.createSource(SourceType.BasicSource, "")
                .getList("AppFunction", "");

            foreach (IBizObj group in (IBizObjList)user.get("groups"))
            {
                foreach (IBizObj privilege in (IBizObjList)group.get("appPrivileges"))
                {
                    bool priExist = false;
                    foreach (IBizObj rprivileges in rvalue)
                    {
                        if (rprivileges.get("id").Equals(privilege.get("id")))
                        {
                            // The level is only ever raised: an equal or lower value from a later
                            // group changes nothing.
                            if ((int)rprivileges.get("privilege") < (int)privilege.get("privilege"))
                            {
                                rprivileges.put("privilege", (privilege.get("privilege")));
                                rprivileges.put("depth", 1);
                            }
                            priExist = true;
                            break;
                        }
                    }
                    if (!priExist)
                    {
                        // A new list element is built from the group's privilege and then given
                        // depth 1.
                        IBizObj userPri = rvalue.insertNewMakeCopy(privilege);
                        userPri.put("depth", 1);
                    }
                }
            }
            return rvalue;
        }

        public object getUserLoginOption(IApplication app, IRuleContext context, string option)
        {
            // For example, option "privilegeLevels" reads the key
            // "userLoginOptions.privilegeLevels"; an unknown option gives whatever appData returns
            // for a missing key.
            return app.appData.get("userLoginOptions." + option);
        }

        public IBizObjList getCompanyAppFunctions(IApplication app, IRuleContext context)
        {
            // Delegates to the login manager for the active company.
            return BaseBizRules.LoginMgr.getCompanyAppFunctions(ActiveCompanyId);
        }

        /// <summary>
        /// Returns the configured privilege levels without the ones named "Derived" or "Execute". A
        /// missing option makes rvalue null and the loop throw.
        /// </summary>
        public IBizObjList getPrivilegeLevels(IApplication app, IRuleContext context)
        {
            IBizObjList rvalue = getUserLoginOption(app, context, "privilegeLevels") as IBizObjList;
            // Backwards, as removing shifts the later levels.
            for (int i = rvalue.numElements - 1; i >= 0; i--)
            {
                IBizObj bizObj = rvalue[i];
                // The names are compared case-sensitively; a null name throws on ToString.
                if("Derived".Equals(bizObj.get("name").ToString())
                    || "Execute".Equals(bizObj.get("name").ToString()))
                {
                    rvalue.Remove(bizObj);
                }
            }
            
            return rvalue;
        }

        public IBizObjList getSpecificCompanyAppFunctions(IApplication app, IRuleContext context, BGuid.Guid companyId, IBizObj filter)
        {
            // Uses companyId; the filter argument takes no part in the lookup.
            return BaseBizRules.LoginMgr.getCompanyAppFunctions(companyId);
        }

        /// <summary>
        /// Loads a company by short name, or returns null. A company whose parentId equals its own
        /// id (the top of a tree) is given a null parentId, so callers can tell a root by its null
        /// parent.
        /// </summary>
        public IBizObj getCompanyByShortName(IApplication app, IRuleContext context, string companyShortName)
        {
            try
            {
                FlexiMap search = new FlexiMap();
                search.put("shortName", companyShortName);
                IBizObj rvalue = (IBizObj)app.appData.get("DA.UserLogin.GetCompanyByShortName", search);

                if (rvalue != null)
                {
                    // Direct cast of "id", so a non-Guid id throws and is wrapped below.
                    if (((BGuid.Guid)rvalue.get("id")).CompareTo(rvalue.get("parentId")) == 0)
                        rvalue.put("parentId", null);

                    // Clearing dirty flags after the parentId edit keeps the object from looking
                    // changed and needing a save.
                    rvalue.clearDirtyFlags();
                }

                return rvalue;
            }
            catch (Exception ex)
            {
                // Every exception, including a failed cast, comes out as UserLoginException.
                throw new UserLoginException("Error executing getCompanyByName bizrule", ex);
            }
        }

        /// <summary>
        /// deepSearch true reads the whole subtree (GetCompanyTree), false only the direct
        /// children. A self-parented entry has its parentId set to null as in
        /// getCompanyByShortName.
        /// </summary>
        public IBizObjList getChildCompanies(IApplication app, IRuleContext context, BGuid.Guid companyId, bool deepSearch)
        {
            try
            {
                FlexiMap search = new FlexiMap();
                search.put("parentId", companyId);
                IBizObjList rvalue = app.appData.get(deepSearch ? "DA.UserLogin.GetCompanyTree" : "DA.UserLogin.GetChildCompanies", search) as IBizObjList;
                
                if (rvalue != null)
                {
                    foreach (IBizObj bizObj in rvalue)
                    {
                        // Only the first self-parented entry is fixed, because of the break; only
                        // that entry has its dirty flags cleared.
                        if (((BGuid.Guid)bizObj.get("id")).CompareTo(bizObj.get("parentId")) == 0)
                        {
                            bizObj.put("parentId", null);
                            bizObj.clearDirtyFlags();
                            break;
                        }
                    }
                }

                return rvalue;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing getChildCompanies bizrule", ex);
            }
        }

        public IBizObjList getCurrentCompanyChildCompanies(IApplication app, IRuleContext context)
        {
            // Always a deep search from the active company.
            IResults results = context.RuleGroup.execute(context, "getChildCompanies", ActiveCompanyId, true);
            IBizObjList rvalue = results.CallResults as IBizObjList;

            return rvalue;
        }

        /// <summary>
        /// Searches the active company's tree by company name. Without a "company" filter the
        /// pattern "%" matches every name and the GetCompanyTree query is used. The first filter
        /// whose field is "company" (any case) sets the pattern and switches to
        /// GetCompanySearchResult. Criteria codes: 1 exact, 2 contains, 3 starts with, 4 ends with.
        /// Example: criteria 2 with value "ac" gives "%ac%".
        /// </summary>
        public IBizObjList getCompanySearchResult(IApplication app, IRuleContext context, IBizObj searchOption, bool deepSearch)
        {
            try
            {
                // A missing filterOptions list makes the foreach throw; the exception is wrapped
                // below.
                IBizObjList filterOptions = searchOption.get("filterOptions") as IBizObjList;

                FlexiMap search = new FlexiMap();
                // The active company's tree; criteria is the LIKE pattern of the company name.
                search["parentId"] = ActiveCompanyId;
                search["criteria"] = "%";

                string bizRuleStr = "GetCompanyTree";
                foreach (IBizObj filterOption in filterOptions)
                {
                    if ("company".Equals(filterOption.get("field").ToString().ToLower()))
                    {
                        string value = filterOption.get("value").ToString();
                        // Convert.ToInt16 throws for values outside the Int16 range or for text
                        // that does not parse.
                        int criteria = System.Convert.ToInt16(filterOption.get("criteria"));

                        // A code other than 1 to 4 keeps "%" but still switches to the search
                        // query below.
                        if (criteria == 1)//same
                            search["criteria"] = value;
                        else if (criteria == 2)//contains
                            search["criteria"] = string.Format("%{0}%", value);
                        else if (criteria == 3)//start with
                            search["criteria"] = string.Format("{0}%", value);
                        else if (criteria == 4)//end with
                            search["criteria"] = string.Format("%{0}", value);

                        bizRuleStr = "GetCompanySearchResult";
                        // Only the first company filter counts; any later ones are ignored.
                        break;
                    }
                }

                // The data key is built with the "Data.UserLogin." prefix, e.g.
                // "Data.UserLogin.GetCompanySearchResult".
                return app.appData.get(String.Format("Data.UserLogin.{0}", bizRuleStr), search) as IBizObjList;
            }
            catch (Exception exception)
            {
                throw new UserLoginException("Error executing getCompanySearchResult bizrule.", exception);
            }
        }

        /// <summary>
        /// Loads a company by id and returns null if it is not found. Normalises a self-parent to a
        /// null parentId and attaches the contact when the contact rule returns one, then clears
        /// dirty flags so neither change counts as an edit.
        /// </summary>
        public IBizObj getCompany(IApplication app, IRuleContext context, BGuid.Guid companyId)
        {
            try
            {
                FlexiMap search = new FlexiMap();
                search.put("companyId", companyId);

                IBizObj rvalue = app.appData.get("DA.UserLogin.GetCompany", search) as IBizObj;

                if (rvalue != null)
                {
                    if (((BGuid.Guid)rvalue.get("id")).CompareTo(rvalue.get("parentId")) == 0)
                        rvalue.put("parentId", null);

                    IResults contactResult = context.RuleGroup.execute(context, "getContactDetail", companyId);
                    // A contact result that is not an IBizObj (null or another type) leaves the
                    // stored contact as it is.
                    if (contactResult.CallResults is IBizObj)
                        rvalue.put("contact", contactResult.CallResults);

                    rvalue.clearDirtyFlags();
                }

                return rvalue;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing getCompany bizrule", ex);
            }
        }

        public IBizObjList getCompanyParents(IApplication app, IRuleContext context, BGuid.Guid companyId)
        {
            FlexiMap search = new FlexiMap();
            search["id"] = companyId;

            // Returns whatever list the parent-path query yields, including null.
            IBizObjList rvalue = app.appData.get("DA.UserLogin.GetCompanyParentPath", search) as IBizObjList;

            return rvalue;
        }

        /// <summary>
        /// Company cache in app.appData keyed by companyId.ToString(). A miss takes a lock on the
        /// type object and checks again inside it, so that only one thread loads a given company
        /// through getCompany. That lock object is also used by getCompanyFromDomainName.
        /// </summary>
        public IBizObj getCachedCompanyInfo(IApplication app, IRuleContext context, BGuid.Guid companyId)
        {
            IBizObj companyInfo = app.appData.get(companyId.ToString()) as IBizObj;

            if (companyInfo == null)
            {
                lock (GetType())
                {
                    // A null getCompany result is stored as null, so the next call sees a miss and
                    // tries again.
                    if ((companyInfo = app.appData.get(companyId.ToString()) as IBizObj) == null)
                        app.appData.put(companyId.ToString(), companyInfo = context.RuleGroup.execute("getCompany", companyId).CallResults as IBizObj);
                }
            }

            return companyInfo;
        }

        public void clearCachedCompanyInfo(IApplication app, IRuleContext context, BGuid.Guid companyId)
        {
            // Putting null empties the entry, so the next getCachedCompanyInfo reloads the
            // company.
            app.appData.put(companyId.ToString(), null);
        }

        /// <summary>
        /// A company counts as active only when the parent-path status query for it and its parent
        /// returns no rows. A null list throws and is wrapped below.
        /// </summary>
        public bool companyIsActive(IApplication app, IRuleContext context, BGuid.Guid companyId, BGuid.Guid parentId)
        {
            try
            {
                FlexiMap search = new FlexiMap();
                search.put("parentId", parentId);
                search.put("id", companyId);

                IBizObjList rvalue = (IBizObjList)app.appData.get("Data.UserLogin.GetCompanyParentPathStatus", search);

                return rvalue.numElements == 0 ? true : false;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing companyIsActive Bizrule.", ex);
            }
        }

        /// <summary>
        /// Returns the ISecurityPrincipal of the current application.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <returns>ISecurityPrincipal</returns>
        public ISecurityPrincipal getRemoteSecurityPrincipal(IApplication app, IRuleContext context)
        {
            // Reads Application.currentApp, not the app argument.
            return (Application.currentApp.securityMgr.currentPrincipal);
        }

        /// <summary>
        /// Returns stored settings, or a new unsaved "UserSettings" object whose id is the userId
        /// when none exist.
        /// </summary>
        public IBizObj getUserPreferences(IApplication app, IRuleContext context, BGuid.Guid userId)
        {
            try
            {
                FlexiMap search = new FlexiMap();
                search.put("userId", userId);

                IBizObj rvalue = app.appData.get("DA.UserLogin.GetUserSettings", search) as IBizObj;

                if (rvalue == null)
                {
                    rvalue = app.bizObjMgr.create("UserSettings");
                    rvalue.put("id", userId);
                }
                return rvalue;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing getUserPreferences bizRule.", ex);
            }
        }

        public IBizObjList getUserLogins(IApplication app, IRuleContext context, FlexiMap dates)
        {
            try
            {
                // The dates map is passed to the query unchanged.
                return app.appData.get("Data.UserLogin.GetUserLogins", dates) as IBizObjList;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing getUserLogins bizRule.", ex);
            }
        }

        /// <summary>
        /// This is used for generating an Analysis report per day
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="dates"></param>
        /// <returns></returns>
        public IBizObjList getUserLoginTotals(IApplication app, IRuleContext context, FlexiMap dates)
        {
            // One row per calendar day, with anonymous and authenticated session counts.
            IBizObjList rvalue = app.bizObjMgr.createList("UserLoginTotals");
            try
            {
                IBizObjList logins = app.appData.get("DA.UserLogin.GetUserLogins", dates) as IBizObjList;
                if (logins != null)
                {
                    IBizObj userLoginTotal = null;
                    // Day rows are grouped only when same-day logins come in a row, so this relies
                    // on the query returning logins ordered by time; otherwise one day can appear
                    // more than once. Example: 10:00 anonymous and 15:00 authenticated on the same
                    // day give one row with 1 and 1.
                    foreach (IBizObj userLogin in logins)
                    {
                        //date make up
                        DateTime dateTime = (DateTime)userLogin.get("loginTime");
                        // Drops the time of day, so every login on that date maps to the same key.
                        dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);

                        // Boxed DateTime values compare by value, so a new row starts only when
                        // the date changes.
                        if (userLoginTotal == null || !userLoginTotal.get("date").Equals(dateTime))
                        {
                            userLoginTotal = rvalue.insertNew();
                            userLoginTotal.put("date", dateTime);
                        }

                        String field = (bool)userLogin.get("anonUser")
                            ? "totalAnonymousSessions"
                            : "totalAuthenticatedSessions";

                        // Unboxes the current count, so a new row's total fields must start as
                        // ints; a null count throws and is wrapped.
                        int total = (int)userLoginTotal.get(field);
                        userLoginTotal.put(field, ++total);
                    }
                }                

                return rvalue;
            }
            catch (Exception ex)
            {
                throw new UserLoginException("Error executing getUserLogins bizRule.", ex);
            }
        }

        /// <summary>
        /// Picks the company for a request URL. A cached host-name lookup comes first, then the
        /// root company as fallback, then a company short name found in "?pi=" or in the first path
        /// segment. Returns null when the host lookup or the root-company option throws. The
        /// result's Company is the cached company info; UsingCompanyUrl becomes false only when a
        /// short name selected the company.
        /// </summary>
        public CompanyDomainInfo getCompanyFromDomainName(IApplication app, IRuleContext context, Uri url)
        {
            /// Results object
            CompanyDomainInfo rvalue = new CompanyDomainInfo(null, true);
            /// Container for company info
            IBizObj companyInfo = null;
            IBizObj parentBizObj = null;
            BGuid.Guid companyId = null;
            /// If a user supplied URI reference, we need to use that to determine the company
            if (url != null)
            {
                string host = url.Host;
                // Any port other than 80, including 443, becomes part of the key.
                if (url.Port != 80) 
                    host += ":" + url.Port;
                // Commas wrap the host: host "a.b" on port 8080 gives ",a.b:8080,", and its cache
                // key below is ",a_b:8080,".
                string domainName = "," + host + ",";

                // Dots are replaced so the host is stored as one key rather than read as a dotted
                // path, the way keys such as "settings.rememberMeTimoutInDays" are read elsewhere.
                string mangleTheDamnDomainName = domainName.Replace('.', '_');

                // The host map is created once in app.appData under a lock, re-checking inside the
                // lock so concurrent first requests share one map.
                FlexiMap hostNames = app.appData.get("companyHostNames") as FlexiMap;
                if (hostNames == null)
                    lock (this.GetType())
                        if ((hostNames = app.appData.get("companyHostNames") as FlexiMap) == null)
                            app.appData.put("companyHostNames", hostNames = new FlexiMap());

                companyId = hostNames.get(mangleTheDamnDomainName) as BGuid.Guid;
                /// if not already cached as being a known domain/hostname
                if (companyId == null)
                {
                    FlexiMap parameters = new FlexiMap();
                    parameters.put("domainName", domainName);

                    try
                    {
                        /// See if there is a company that matches this domain
                        companyInfo = app.appData.get("DA.UserLogin.GetCompanyFromDomainName", parameters) as IBizObj;

                        if (companyInfo != null)
                        {
                            app.Log.println(LoggingLevels.Low, "getCompanyFromDomainName: Company: '{0}' Based on Uri: {1}", companyInfo.get("name"), url);
                            companyId = companyInfo.get("id") as BGuid.Guid;
                        }

                        // The lookup result is stored under the host key, null when no company
                        // matched.
                        hostNames.put(mangleTheDamnDomainName, companyId);
                    }
                    catch (Exception)
                    {
                        // A failed lookup returns null instead of throwing; callers read the
                        // result with "as" and treat it as no company.
                        return null;
                    }
                }

                try
                {
                    // A host without its own company uses the root company before short names are
                    // checked.
                    if (companyId == null)
                        companyId = app.appData.get("userLoginOptions.rootCompanyId") as BGuid.Guid;
                }
                catch (Exception)
                {
                    return null;
                }

                if (companyId != null)
                {
                    /// Possible other company url info has been placed in the url.
                    string shortName = null;
                    // The path without its leading "/". Example: "/page.aspx?pi=acme&x=1" gives
                    // "acme", because the value ends at the next "/" or else "&" or else the end.
                    // Without "?pi=", "/acme/home" gives the first segment "acme", and a path with
                    // no second "/" gives no short name.
                    string urlNoDomain = url.PathAndQuery.Substring(1);
                    int pos = urlNoDomain.IndexOf("?pi=");
                    if (pos != -1)
                    {
                        int startValue = pos + "?pi=".Length;
                        int endValue = urlNoDomain.IndexOf("/", startValue);

                        if (endValue == -1)
                            endValue = urlNoDomain.IndexOf("&", startValue);

                        if (endValue == -1)
                            endValue = urlNoDomain.Length;

                        shortName = urlNoDomain.Substring(startValue, endValue - startValue);
                    }
                    else
                    {
                        pos = urlNoDomain.IndexOf('/');
                        if (pos != -1)
                            shortName = urlNoDomain.Substring(0, pos);
                    }

                    if (shortName != null)
                    {
                        // "filesys" and "img" are not company names, so the segment after them is
                        // used: "img/acme/logo.png" gives "acme".
                        if (shortName.CompareTo("filesys") == 0 ||
                            shortName.CompareTo("img") == 0)
                        {
                            /// a file name right after it runs to the end and matches no company
                            int endValue = urlNoDomain.IndexOf('/', pos + 1);
                            if (endValue == -1)
                                endValue = urlNoDomain.Length;
                            shortName = urlNoDomain.Substring(pos + 1, endValue - pos - 1);
                        }

                        /// use the global app
                        IBizObj company = Application.globalApp.ruleMgr.execute("getCompanyByShortName", shortName).CallResults as IBizObj;

                        if (company != null)
                        {
                            app.Log.println(LoggingLevels.Low, "getCompanyFromDomainName: Company: '{0}'  Based on short name '{1}' - Uri: {2}", company.get("name"), shortName, url);
                            companyId = (BGuid.Guid)company.get("id");
                            // Stays true from the constructor whenever the company came from the
                            // host or root rather than the path.
                            rvalue.UsingCompanyUrl = false;
                        }
                    }
                }
            }
            else
                companyId = app.appData.get("userLoginOptions.rootCompanyId") as BGuid.Guid;

            // A null companyId, or no company for it, leaves parentBizObj null and the next line
            // throws; nothing here catches it.
            parentBizObj = context.RuleGroup.execute("getCachedCompanyInfo", companyId).CallResults as IBizObj;
            // Same self-parent normalisation as getCompanyByShortName, followed by clearing the
            // dirty flags.
            if (((BGuid.Guid)parentBizObj.get("id")).CompareTo(parentBizObj.get("parentId")) == 0)
                parentBizObj.put("parentId", null);
            parentBizObj.clearDirtyFlags();
            rvalue.Company = parentBizObj;

            return rvalue;
        }

        public IBizObjList getUserSettingsDbFields(IApplication app, IRuleContext context)
        {
            // Both field-info rules return an empty "DataAccessFieldInfo" list.
            return app.bizObjMgr.createList("DataAccessFieldInfo");
        }

        public IBizObjList getUserLimitsDbFields(IApplication app, IRuleContext context)
        {
            return app.bizObjMgr.createList("DataAccessFieldInfo");
        }

        // Create a principle based on a user
        protected virtual ISecurityPrincipal createPrinciple(IBizObj user)
        {
            // Builds the principal from the user name, with the user object as its additional
            // info. It also makes the principal current on Application.currentApp and populates
            // every resource set that is not yet populated, before returning it.
            ISecurityPrincipal userPrincipal = Application.currentApp.securityMgr.createPrincipal(
                (string)user.get("userName"), user, null);

            Application.currentApp.securityMgr.currentPrincipal = userPrincipal;
            // Populate resources for each resource group
            foreach (IResourceSet resourceSet in ((SC.IDictionary)userPrincipal.resourceSets).Values)
                if (!resourceSet.isPopulated)
                    resourceSet.populateResources();

            return userPrincipal;
        }
    }
}
