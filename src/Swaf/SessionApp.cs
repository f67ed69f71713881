/*
 * Gives one session its own view of the application. Logging, app data, resources, GUI, business
 * objects, factories and browse mode are all read from the main Application. The session keeps its
 * own data map, rule manager, security manager, culture and id. Validity comes from the main
 * application's session validator, and a session with no validator counts as valid.
 */
using System;
using System.Collections;
using Swaf;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Resource;
using Swaf.Logging;
using Swaf.Security;
using System.Globalization;
using Swaf.Call;


namespace Swaf
{
	/// <summary>
	/// Summary description for SessionApp.
	/// </summary>
	public class SessionApp : MarshalByRefObject, IApplication
	{
        private Application m_mainApp;

        private IMap m_sessionData;

        private IRuleManager m_ruleMgr;

        private ISecurityManager m_securityManager;

        private CultureInfo m_currentCulture;

        protected internal SessionApp(Application mainApp, string sessionId) : this(mainApp, sessionId, null)
        {
            
        }



        private string m_sessionId = "";
        private ICall m_sessionValidator;
        private bool m_isRemoteGlobalApp = false;

        protected internal SessionApp(Application mainApp, string sessionId, IDictionary startingData)
		{
            m_mainApp = mainApp;
            // The factories property reads through m_mainApp, so m_mainApp must be assigned before
            // this line.
            m_sessionData = (IMap) factories["Dictionaries"].createFromNickName("sessiondata", new object[0]);
            if(startingData != null)
            {
                // Each starting entry is copied into the new map, so later changes to startingData
                // do not reach the session.
                foreach(DictionaryEntry d in startingData)
                {
                    m_sessionData[d.Key] = d.Value;
                }
            }
            // Each session gets its own rule manager built on this object, so rules it runs see
            // this session's data, culture and security.
            m_ruleMgr = new RuleManager(this);
            m_sessionId = sessionId;
            m_securityManager = new SessionSecurityManager();
            // The validator is read once here; a validator set on the main application later is
            // not used by this session.
            m_sessionValidator = mainApp.SessionValidator;
            // The culture starts as the culture of the thread that builds the session.
            this.m_currentCulture = CultureInfo.CurrentCulture;
        }


        public string sessionId
        {
            get { return m_sessionId; }
        }

        public IAudit Audit
        {
            get { return m_mainApp.Audit; }
        }

        public ITrace Trace
        {
            get { return m_mainApp.Trace; }
        }

        public ILog Log
        {
            get { return m_mainApp.Log; }
        }

        public IRuleManager ruleMgr
        {
            get { return m_ruleMgr; }
        }

        public IMap appData
        {
            get { return m_mainApp.appData; }
        }

        public IResourceManager resMgr
        {
            get { return m_mainApp.resMgr; }
        }

        public IGuiManager guiMgr
        {
            get { return m_mainApp.guiMgr; }
        }

        public IMap sessionData
        {
            get { return m_sessionData; }
        }

        /// <summary>
        /// Replaces the session data with state restored from an earlier session.
        /// </summary>
        public void setSessionData(IMap data)
        {
            m_sessionData = data;
        }

        public IBizObjManager bizObjMgr
        {
            get { return m_mainApp.bizObjMgr; }
        }

        public IDictionary factory
        {
            get { return m_mainApp.factory; }
        }

        public IFactoryManager factories
        {
            get { return m_mainApp.factories; }
        }

        public ISecurityManager securityMgr
        {
            get { return m_securityManager; }
        }

        public bool inBrowseMode
        {
            get { return m_mainApp.inBrowseMode; }
        }

        public virtual CultureInfo culture
        {
            get { return m_currentCulture; }
            set { m_currentCulture = value; }
        }

        public virtual void setCurrentCulture(string name)
        {
            // CreateSpecificCulture turns a neutral name into a specific culture, for example "fr"
            // into "fr-FR".
            culture = CultureInfo.CreateSpecificCulture(name);
        }

        public bool isValidSession
        {
            get { 
                if(m_sessionValidator != null)
                {
                    // The validator gets the session id, and its result is cast to bool, so a
                    // non-bool result throws.
                    return (bool) m_sessionValidator.call(sessionId);
                }
                return true;
            }
        }
        public ISessionInfo sessionInfo
        {
            get
            {
                object p = securityMgr.currentPrincipal;
                // The last argument is true when currentPrincipal returns a different object on
                // this read than the one held in p.
                return new SessionInfo(isValidSession, sessionId, securityMgr.currentPrincipal.userName, securityMgr.currentPrincipal.instanceId,
                    securityMgr.currentPrincipal.additionalInfo, !ReferenceEquals(p, securityMgr.currentPrincipal));
            }
        }

        public bool isTiedToRemoteGlobalApp
        {
            get { return m_isRemoteGlobalApp; }
            set { m_isRemoteGlobalApp = value; }
        }
    }
}
