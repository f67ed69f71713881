/*
 * Hooks the ASP.NET application and session lifecycle into the Swaf application: it creates the
 * global app at start, shuts it down at end, and maps each request to a session application keyed
 * by the ASP.NET session ID plus a company short name. Every key used in a session is recorded in
 * the "SesKeys" dictionary so Session_End can persist and release each one. On each request after
 * session state is available, the matching session application is created or fetched, made
 * current, and, when new, restored from persisted session state. Subclasses extend behaviour
 * through the virtual hooks.
 */
using System;
using System.Collections;
using Swaf;
using System.Web;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Logging;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;

namespace Swaf.Gui.AspNet2
{
    public class AspNetGlobal : System.Web.HttpApplication
    {
        protected bool m_usingCompanyUrl = false;

        public virtual void Application_Start(Object sender, EventArgs e)
        {
            // The base directory is passed as a file URL and the config path is built on it, while
            // the plain physical path is passed separately and also stored as "baseDir" in global
            // app data.
            string baseDir = "file://" + Server.MapPath("~/");
            string appConfig = baseDir + Cmn.callPropertyGet(this, "AppConfigFileName");

            Swaf.Application.create(appConfig, baseDir, Server.MapPath("~/"));
            ((INameAddressSupport)Swaf.Application.globalApp.appData).put("baseDir", Server.MapPath("~"));
        }

        public virtual void Application_End(Object sender, EventArgs e)
        {
            Swaf.IAppManagement gApp = (Swaf.IAppManagement)Swaf.Application.globalApp;
            gApp.shutdown();
        }

        public virtual void Session_Start(Object sender, EventArgs e)
        {
            Dictionary<string, bool> sessionKeys = new Dictionary<string, bool>();
            // Stored before any key is added so Session_End and later requests append to the same
            // dictionary.
            Session["SesKeys"] = sessionKeys;
            IAppManagement gApp = (IAppManagement)Swaf.Application.globalApp;

            IDictionary sessionData = new System.Collections.Hashtable();
            sessionData["firstUrl"] = Request.Url;

            BrowserBrand brand = BrowserBrand.Other;
            // Any browser name containing "IE" counts as IE; everything else is Other.
            if (Request.Browser.Browser.ToUpper().IndexOf("IE") != -1)
                brand = BrowserBrand.IE;
            sessionData["browserBrand"] = brand;

            sessionData["userIP"] = Request.UserHostAddress;
            sessionData["browserInfo"] = Request.UserAgent;

            // For example session "abc" on a request under "/acme/..." gives the key "abcacme",
            // when acme is a known company.
            string sessKey = Session.SessionID + getCurrentCompanyShortName();
            sessionKeys[sessKey] = true;
            IApplication sApp = ((ISessionAppManagement)gApp).createSessionApplication(sessKey, false, sessionData);

            // ATTENTION: don't use 'Session' block as not in thread scope
            if (Application["SetupRemoteScriptUsage"] == null)
            {
                // Application-wide flag, so the remote-script decision is made only by the first
                // session to start.
                Application["SetupRemoteScriptUsage"] = true;

                bool shouldUseRemoteScripts = false;
                RemoteScriptsSection scsSection = RemoteScriptsSection.CurrentSettings;
                if (scsSection != null)
                {
                    // An explicit setting wins; in auto mode remote scripts are used whenever the
                    // request host does not contain "localhost".
                    if (scsSection.OtherScsSource != RemoteScriptsSection.LocationOption.auto)
                        shouldUseRemoteScripts = (scsSection.OtherScsSource == RemoteScriptsSection.LocationOption.remote);
                    else
                        shouldUseRemoteScripts = (Request.Url.Host.IndexOf("localhost", System.StringComparison.CurrentCultureIgnoreCase) == -1);
                }

                if (shouldUseRemoteScripts)
                    this.setupScsRemoteScriptUsage();
            }
        }

        /// <summary>
        /// Empty hook called once when remote scripts are chosen; subclasses override it.
        /// </summary>
        protected virtual void setupScsRemoteScriptUsage()
        {
        }

        public virtual void Session_End(Object sender, EventArgs e)
        {
            IAppManagement gApp = (IAppManagement)Swaf.Application.globalApp;

            Dictionary<string, bool> sessionKeys = (Dictionary<string, bool>)Session["SesKeys"];

            // Each company-specific session application created during this session is saved with
            // updateSessionState(false) and then released; a failed save is swallowed so the
            // release still happens for every key.
            foreach (string sessionKey in sessionKeys.Keys)
            {
                try
                {
                    IApplication sApp = ((ISessionAppManagement)(IAppManagement)Swaf.Application.globalApp).createSessionApplication(sessionKey);
                    sApp.ruleMgr.execute("updateSessionState", false);
                }
                catch (Exception) { }
                ((ISessionAppManagement)gApp).appSessionComplete(sessionKey);
            }
        }

        public virtual void Application_PostAcquireRequestState(Object sender, EventArgs e)
        {
            // Prefers a session ID supplied with the request, falling back to the current
            // session's ID.
            string postSessionId = Request["ASP.NET_SessionId"];
            if (postSessionId == null && HttpContext.Current.Session != null)
                postSessionId = Session.SessionID;
            // Note: have to ensure that we have an App because we can get called for login.aspx
            //      and still not have one
            if (postSessionId != null && postSessionId != "" && Swaf.Application.globalApp != null && HttpContext.Current.Session != null)
            {
                /// This code can execute multiple times. On the second or later times the value of
                /// Session[sessKey] will exist and be non-don.
                IDictionary sessionData = null;
                bool newSession = false;

                string companyShortName = null;
                // A company already placed in the request items is reused; otherwise the domain
                // rule is run and its result used only when it succeeded with no error.
                IBizObj company = HttpContext.Current.Items["Company"] as IBizObj;
                if (company == null)
                {
                    IResults results = Swaf.Application.globalApp.ruleMgr.execute("getCompanyFromDomainName", Request.Url);
                    var dInfo = results.CallResults as CompanyDomainInfo;
                    var error = results.ExceptionInfo;
                    if (dInfo != null && error == null)
                        company = dInfo.Company;
                }
                // Captcha and editor requests, and requests with no company, keep the company of
                // the previous request, or the empty name when none was seen.
                if (company != null && !Request.Url.PathAndQuery.StartsWith("/captcha") && !(Request.Url.PathAndQuery.StartsWith("/fckeditor")))
                {
                    companyShortName = (String)company.get("shortName");
                }
                else
                {
                    // If the request is based on a replay (like some DAE web methods like to do) it will NOT be a URL based 
                    // request and will NOT have the page alias coded into it.  This forces us back into a previous company contenxt.
                    if (Session["lastCompany"] == null)
                        companyShortName = "";
                    else
                        companyShortName = (string)Session["lastCompany"];
                }
                Session["lastCompany"] = companyShortName;
                // One ASP.NET session can thus hold several session applications, one per company
                // short name.
                string sessKey = Session.SessionID + companyShortName;

                Dictionary<string, bool> sessionKeys = (Dictionary<string, bool>)Session["SesKeys"];
                sessionKeys[sessKey] = true;

                // The bool marker in Session tells whether this key has been set up; its absence
                // marks a new session application.
                if (!(Session[sessKey] is bool))
                {
                    newSession = true;
                    sessionData = new System.Collections.Hashtable();
                    sessionData["firstUrl"] = Request.Url;
                    Session[sessKey] = true;

                    BrowserBrand brand = BrowserBrand.Other;
                    if (Request.Browser.Browser.ToUpper().IndexOf("IE") != -1)
                        brand = BrowserBrand.IE;
                    sessionData["browserBrand"] = brand;

                    if (Request.UrlReferrer != null)
                        sessionData["referrer"] = Request.UrlReferrer.OriginalString;
                    else
                        sessionData["referrer"] = "";

                    if (company != null)
                        sessionData["companyId"] = company.get("id");

                    Swaf.Application.globalApp.Log.println(LoggingLevels.Low, "Starting new session:{0}", sessKey);
                }

                // Fetch the session here, cause we need it and also so it stays alive (time wise) longer then
                // any one app that uses it.
                // ---------------------------------
                IApplication sApp = ((ISessionAppManagement)(IAppManagement)Swaf.Application.globalApp).createSessionApplication(sessKey, false, sessionData);
                // Made current so code later in the request sees this session application.
                Swaf.Application.currentApp = sApp;

                // ---------------------------------
                // If the session is new we need to setup the session here before the rule manager caches the session
                if (newSession)
                {
                    FlexiMap parmMap = new FlexiMap();
                    parmMap["sessionId"] = sessKey;

                    try
                    {
                        // A stored state for this key restores its session data by binary
                        // deserialization and logs its user back in; without one, a fresh state
                        // record is written via updateSessionState(true). Any failure here is
                        // swallowed, leaving the new session unrestored.
                        IBizObj success = sApp.appData.get("DA.Alronia.GetSessionState", parmMap) as IBizObj;
                        if (success != null)
                        {
                            byte[] State = (byte[])success.get("sessionState");
                            using (MemoryStream ms = new MemoryStream(State))
                            {
                                BinaryFormatter binFormat = new BinaryFormatter();
                                IMap restoredSessionState = binFormat.Deserialize(ms) as IMap;
                                if (restoredSessionState != null)
                                {
                                    object restoredVal = restoredSessionState.get("testval");
                                    ((SessionApp)sApp).setSessionData(restoredSessionState);
                                }
                                IBizObj user = sApp.bizObjMgr.create("User");
                                user.put("userName", success.get("userName"));
                                // Can't use loginUserInternal because it could cause a looping of the 'newSession' process
                                sApp.ruleMgr.execute("loginUserAdvanced", user, true);
                            }
                        }
                        else
                        {
                            sApp.ruleMgr.execute("updateSessionState", true);
                        }
                    }
                    catch (Exception) { }
                }

                if (m_usingCompanyUrl)
                {
                    // Cleared after use so a true value applies to this request only, since this
                    // object serves later requests too.
                    m_usingCompanyUrl = false;
                    Swaf.Application.currentApp.sessionData["usingCompanyUrl"] = true;
                }
                else
                    Swaf.Application.currentApp.sessionData["usingCompanyUrl"] = false;

                // Hook for subclasses, run only after the session application is current.
                this.sessionAppEstablished();
            }
        }

        protected string getCurrentCompanyShortName()
        {
            String shortName = "";

            string path = Request.Url.PathAndQuery;
            // The first path segment is taken as the short name, e.g. "/acme/home.aspx" gives
            // "acme"; a path with no second slash gives an empty name.
            int slashIdx = path.IndexOf("/", 1);
            if (slashIdx != -1)
                shortName = path.Substring(1, slashIdx - 1);
            // When the path contains "pi=", only the text after the last '=' in that segment is
            // kept.
            if (shortName.Length != -1 && (slashIdx = path.IndexOf("pi=")) != -1)
            {
                int equalIdx = shortName.LastIndexOf('=');
                if (equalIdx != -1)
                    shortName = shortName.Substring(equalIdx + 1);
            }

            /// PERFORMANCE:
            /// This here operation could be intensive as we hit the db for a company by short name for every
            /// request...
            // Validate the browserShortName was an actual company short name.
            if (shortName.Length != 0)
            {
                // A name that no company matches is replaced by the previous company, or empty if
                // none; the result is also stored as lastCompany and returned lowercased.
                IBizObj company = Swaf.Application.globalApp.ruleMgr.execute("getCompanyByShortName", shortName).CallResults as IBizObj;
                if (company == null)
                {
                    if (Session["lastCompany"] == null)
                        shortName = "";
                    else
                        shortName = (string)Session["lastCompany"];
                }
            }

            Session["lastCompany"] = shortName;
            return shortName.ToLower();
        }

        /// <summary>
        /// Empty hook called at the end of each request that establishes a session application.
        /// </summary>
        protected virtual void sessionAppEstablished()
        {
        }
    }
}
