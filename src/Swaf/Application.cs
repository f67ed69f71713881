using System;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Web;
using System.Globalization;
using System.Collections;
using Swaf;
using Swaf.Call;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Config;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Instrumentation;
using Swaf.Logging;
using Swaf.Resource;
using Swaf.Security;

namespace Swaf {
	/// <summary>
	/// The single point of admission to the entire infrastructure.  This class gathers up all the
	/// necessary components and provides a thread-safe method of access to the various managers
	/// as well as the application-wide service accessors.  The interface hides any variations required
	/// to deal with the difference between session and thick client applications.
	/// </summary>
	public class Application : 
			System.MarshalByRefObject,
			IApplication, IAppManagement, ISessionAppManagement, Swaf.Config.IConfigPartner {
	
		/// <summary>
		/// Convienance constant available to client to log with during initialy startup specifications.
		/// This number is one less than the minimun threshold, thus A startupLogging specification of normal allows
		/// this logging to take place.
		/// </summary>
		public const int NORMAL_STARTUP_LOG_LEVEL = 99999;
		/// <summary>
		/// Convienance constant available to client to log with during initialy startup specifications.
		/// This number is two less than the minimun threshold, thus A startupLogging specification of Verbose allows
		/// this logging to take place.  This number also enables the non-verbose logging to work at startup.
		/// </summary>
		public const int VERBOSE_STARTUP_LOG_LEVEL = 99998;
		/// <summary>
		/// Convienance constant to client code to log in a general undefined manner.
		/// </summary>
		public const int DEFAULT_FRAMEWORK_LOG_LEVEL = -1;

		/// <summary>
		/// Thread-relative (governed by static methods) accessor for the core application
		/// structure.  Numerous artifacts use this to access the various managers and containers
		/// made available through IApplication.
		/// </summary>
		public static IApplication currentApp {
			set {
				System.Threading.Thread.SetData(s_sessionAppThreadSlot, value);
			}
			get {
				// An empty thread slot falls back to the domain app, so threads that never set a
				// session app share the global one. Setting null has the same effect.
				IApplication app = (IApplication)System.Threading.Thread.GetData(s_sessionAppThreadSlot);
				if (app == null) {
					return s_domainApp;
				} else {
					return app;
				}
			}
		}

		/// <summary>
		/// Domain-wide (controlled by static methods) accessor for the core application
		/// structure.  Numerous artifacts can use this to get access to various managers and 
		/// containers made available through IApplication as long as the core is process wide.
		/// </summary>
		public static IApplication globalApp {
		    get { return s_domainApp; }
		}

		public static string FrameworkVersion {
			get
			{
				// The version comes from the most recently constructed Application, which the
				// constructor records in s_mainApp.
				return s_mainApp.m_frameworkVersion;
			}
		}

		/// <summary>
		/// Property to read while we are still in the process of loading up.  Some components
		/// may need to know that they should conduct themselves a little differently then normal
		/// while we are starting up.
		/// </summary>
		public static bool IsLoading {
			get {
				return s_mainApp.m_isLoading;
			}
		}

		/// <summary>
		/// Property to read to determine if this is the global thick client or a session based.
		/// </summary>
		public bool inBrowseMode {
			get {
				return m_browseMode;
			}
		}

		/// <summary>
		/// The container that holds all log handles. 
		/// </summary>
		public virtual ILog Log { 
			get {
				return m_log;
			}
		}

		/// <summary>
		/// The container that holds all trace handles. 
		/// </summary>
		public virtual ITrace Trace { 
			get {
				return m_trace;
			}
		}

		/// <summary>
		/// The container that holds all audit handles. 
		/// </summary>
		public virtual IAudit Audit { 
			get {
				return m_audit;
			}
		}

		/// <summary>
		/// Provides access to the container that tracks all business object data and, 
		/// provides the access to the element definition engine. 
		/// </summary>
		public virtual IBizObjManager bizObjMgr {
			get {
				return m_bizObjMgr;
			}
		}

		/// <summary>
		/// Provides access to the container that tracks all rule information, is capable of executing
		/// rules, and provides access to other miscilanous information about rules.
		/// </summary>
		public virtual IRuleManager ruleMgr {
			get {
				return m_ruleMgr;
			}
		}

		/// <summary>
		/// Provides access to the container that tracks all resource information, provides access
		/// to the image and object execution handlers (between rule and bizobj zones)
		/// </summary>
		public virtual IResourceManager resMgr {
			get {
				return m_resMgr;
			}
		}

		/// <summary>
		/// Provides access to the manager of user interface information.  This allows 
		/// retrieval of html or other user interface formats based on identifications from
		/// the business and rules environments.
		/// </summary>
		public virtual IGuiManager guiMgr {
			get {
				if (m_guiMgr == null) {
					// The lookup result is cached only when it is non-null, so a missing manager
					// is looked up again on every access.
					m_guiMgr = (IGuiManager)((IDictionary)m_appData)["sysObjs-GuiMgr"];
				}
				return m_guiMgr;
			}
		}

		/// <summary>
		/// Provides access to the container that manages security, user groups and the current 
		/// user.
		/// </summary>
		public virtual ISecurityManager securityMgr {
			get {
				return m_securityMgr;
			}
		}
		
		/// <summary>
		/// Provides access to the generic application data store.  This is a storage mechanism
		/// for global data available through the app.
		/// </summary>
		public virtual IMap appData {
			get {
				return m_appData;
			}
		}
		
		/// <summary>
		/// Provides access to the generic session data store.  This is a storage mechanism
		/// for data available through the app that is used in each and every session through
		/// the system.
		/// </summary>
		public virtual IMap sessionData {
			get {
				return m_sessionData;
			}
		}
		
		/// <summary>
		/// Provides access to the Session Id (unique key value) for the current active session
		/// request.  Sessions are distinct to a thread (in terms of the http request which
		/// the current thread is handling).
		/// </summary>
		public virtual string sessionId {
			get {					
				return	m_sessionId;
			}
		}

		/// <summary>
		/// Provides the readonly version of a dictionary that contains the identified class
		/// creators for the app.
		/// </summary>
		public IDictionary factory {
			get {
				// Each access builds a new read-only wrapper over the live table, so later
				// registrations show through it.
				return new ReadOnlyDictionary(m_factories);
			}
		}
		
		/// <summary>
		/// Provides the
		/// manager object for managing class creation factories.
		/// </summary>
		public IFactoryManager factories {
			get {
				return m_factoryMgr;
			}
		}

		/// <summary>
		/// Provides access to the culture setting for the current session.  This allows cultural
		/// internationalization issues to function.
		/// </summary>
		public virtual CultureInfo culture {
			set {
				m_currentCulture = value;
			}

			get {
				return m_currentCulture;
			}
		}

		/// <summary>
		/// Sets the culture setting by name for the current session.  This allows cultural
		/// internationalization issues to function.
		/// </summary>
		/// <param name="name">Name of the culture to use.</param>
		public virtual void setCurrentCulture(string name) {
			culture = CultureInfo.CreateSpecificCulture(name);
		}

		/// <summary>
		/// This method makes an application created with the global container (process wide container)
		/// a session specific instance.
		/// </summary>
		public virtual IApplication createSessionApplication(string sessionKey) {
		    return this.createSessionApplication(sessionKey, false, null, null);
		}
		
		public virtual IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp) {
		    return this.createSessionApplication(sessionKey, isTiedToGlobalApp, null, null);
		}
		
	    public virtual IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, IDictionary startingSessionValues) {
			IApplication currApp = null;
			 
			 string sessionTimeoutStr = "";
			 // An unchanged result means the macro isn't defined. A null timeout then stores the
			 // session with a plain indexer put instead of the expiring put.
			 sessionTimeoutStr = resMgr.resolve("$SessionExpire$");
			 if (sessionTimeoutStr.Equals("$SessionExpire$")) {
				 sessionTimeoutStr = null;
			 }

			// double nested locking double checked to check for overhead/potential failure points
			if (m_sessionApps == null) {
				lock (m_sessionLock) {
					if (m_sessionApps == null) {
						m_sessionApps = new FlexiMap();
					}
				}
			}

			// An existing session for the key is returned as is, so start events and the counter
			// fire only for a newly created session.
			currApp = (IApplication)m_sessionApps[sessionKey];
			if (currApp == null) {
				//create new session app instance
				currApp = new SessionApp(this, sessionKey, startingSessionValues);
				// A new session starts with this app's principal. The overloads taking a principal
				// replace it after creation.
				currApp.securityMgr.currentPrincipal = this.securityMgr.currentPrincipal;
				if (sessionTimeoutStr != null) {
					((INameAddressSupport)m_sessionApps).put(sessionKey, currApp, sessionTimeoutStr);
				} else {
					m_sessionApps[sessionKey] = currApp;
				}

				currApp.isTiedToRemoteGlobalApp = isTiedToGlobalApp;
				
				// Failures in start handlers and in the counter are swallowed, so they can never
				// stop a session from being created.
				try {
					if (m_sessionStartEvent != null) {
						this.m_sessionStartEvent(currApp);
					}
				} catch (System.Exception ) {
				}
				
				try {
					if (this.m_sessionCounter != null) {
						this.m_sessionCounter.increment();
					}
				} catch (System.Exception ) {
				}
			}
			return currApp;
		}
		
		public IApplication createSessionApplication(string sessionKey, ISecurityPrincipal currentPrincipal) {
		    return createSessionApplication(sessionKey, false, currentPrincipal);
		}
		
		public IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, ISecurityPrincipal currentPrincipal) {
		    return createSessionApplication(sessionKey, isTiedToGlobalApp, currentPrincipal, null);
		}

		public IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, ISecurityPrincipal currentPrincipal, IDictionary sessionStartValues) {
			IApplication app = createSessionApplication(sessionKey, isTiedToGlobalApp, sessionStartValues);
			if (currentPrincipal != null) {
			    app.securityMgr.currentPrincipal = currentPrincipal;
			}
			return app;
		}

		/// <summary>
		/// Performs any tear down neccesary when a session is completed.
		/// </summary>
		public void appSessionComplete(string sessionKey) {
			// The shutdown event fires while the session is still in the map. Removal comes last
			// and happens even when a handler or the counter throws.
			try {
				if (this.m_sessionShutdownEvent != null) {
					this.m_sessionShutdownEvent((IApplication)this.m_sessionApps[sessionKey]);
				}
			}
			catch (System.Exception ) {
			} 
			
			try {
				if (this.m_sessionCounter != null) {
					this.m_sessionCounter.decrement();
				}
			} catch (System.Exception ) {
			} 
			
			m_sessionApps.Remove(sessionKey);
		}

	    /// <summary>
	    /// Used to grab the application instance for an already existing session.  This method will return null
	    /// if there is no existing session for the supplied key
	    /// </summary>
	    /// <param name="sessionKey">the session key to get the IApplication instance for</param>
	    /// <returns>the IApplication instance for the given key</returns>
		public IApplication getExistingSession(string sessionKey) {

			if (m_sessionApps != null) {
				return (IApplication)m_sessionApps[sessionKey]; //this may be null
			}
			return null;
		}

		/// <summary>
		/// Allows external managers of sessions to access the session collection
		/// read-only.  The return IDictionary is a readonly instance of the map
		/// containing associtations between the session keys and the applications.
		///		Access/creation/shutdown of session applications is through the overall
		///		api method calls, not through this dictionary object.
		/// </summary>
		public System.Collections.IDictionary Sessions {
			get {
				if (m_sessionApps != null) {
					return new ReadOnlyDictionary(m_sessionApps);
				} else {
					return null;
				}
			}
		}

		/// <summary>
		/// This method is a standard static for creating instances of the core 
		/// class.  The configXml parameter names the configuration file for the framework bootup.
		/// The configParam1 and configParam2 parameters are used as temporary placeholders for
		/// replacement data in the configuration xml.  configParam1 is tied to macro $ConfigParm1$
		/// in the configuration xml file after this method is executed.  configParam2 will be tied to
		/// $ConfigParm2$.  Either of these values may be empty or null depending on their use in the
		/// configuration xml.
		/// </summary>
		/// <param name="configXml">Name of configuration xml schema file to use</param>
		/// <param name="configParam1">Value to substitute in xml macro for $ConfigParm1$</param>
		/// <param name="configParam2">Value to substitute in xml macro for $ConfigParm2$</param>
		public static IApplication create(string configXml, string configParam1, string configParam2) {
			return Application.create(configXml, configParam1, configParam2, null);
		}

		public static IApplication create(string configXml, string configParam1, string configParam2, IApplicationChild appPartner) {
			return Application.create(configXml, configParam1, configParam2, appPartner, false);
		}

		private static IApplication create(string configXml, string configParam1, string configParam2, IApplicationChild appPartner, bool browseMode) {
			Application app = null;

			// This list is static and must exist before config runs, because registerForConfig
			// hands it to the application data handlers. Config empties it and sets it to null
			// once the deferred entries are registered.
			s_startupAppDataEntries = new ArrayList();

			try {
				app = new Application();
				app.m_browseMode = browseMode;

			// With a partner, the partner becomes the domain app, so globalApp and currentApp
			// return it rather than this instance.
			if (appPartner != null) {
				app.m_childApp = appPartner;
				s_domainApp = appPartner;
			} else {
				s_domainApp = app;
			}

			// This runs before config so exceptions raised while reading the configuration can
			// already log.
			BaseException.defineLog(app.Log);

			app.config(configXml, configParam1, configParam2);
			
			BaseException.defineLog(app.Log);
			BaseException.defineAudit(app.Audit);

		    // The flag is cleared only after config succeeds. Components checking IsLoading see
		    // true for the whole configuration pass.
		    app.m_isLoading = false;

			return app;
			} catch (System.Exception ) {
				try {
					app.shutdown();
				} catch (System.Exception ) {
					//dummy just in case app got completely built
				}
				throw;
			}
		}
		
		public static IApplication createInBrowseMode(string configXml, string configParam1, string configParam2) {
		    return Application.create(configXml, configParam1, configParam2, null, true);
		}
		
		/// <summary>
		/// Notifies the application that it is being shut down.  This will cause the app to release
		/// all it's resources (most notably connections to the db.
		/// </summary>
		public void shutdown() {
			try {
				// A browse mode app fires no shutdown handlers, but the finally block still runs
				// after this return and clears both static references.
				if (inBrowseMode) {
					return;
				}

				// allow all shutdown events to execute, wait for time out
				// as a safety to ensure we don't pause appserver shutdown

				System.Threading.AutoResetEvent shutdownCompletedEvent = new System.Threading.AutoResetEvent(false);
				// Shutdown handlers run on a pool thread so the wait below can be bounded. When
				// the wait times out, they keep running after this method returns.
				System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(FireAppShutdownEvent), shutdownCompletedEvent);

				// The default is 180000 ms, which is three minutes.
				int shutdownWaitTimeout = 180000;

				string shutdownWaitTimeoutStr = resMgr.resolve("$CSFMaxShutdownMilliseconds$");
				// A value starting with '$' is taken as an unresolved macro and leaves the default
				// in place.
				if (shutdownWaitTimeoutStr != null && shutdownWaitTimeoutStr.Length > 0 && shutdownWaitTimeoutStr[0] != '$') {
					try {
						shutdownWaitTimeout = Convert.ToInt32(shutdownWaitTimeoutStr);
					} catch (System.Exception ) {
						Log.println("Unable to convert $CSFMaxShutdownMillisecons$ macro to an int, {0}.  Using default value of {1}", shutdownWaitTimeoutStr, shutdownWaitTimeout);
					}
				} 

				// A false result means the handlers didn't finish within the timeout. It is
				// logged, not thrown.
				bool signalCompleted = shutdownCompletedEvent.WaitOne(shutdownWaitTimeout, false);

				if (!signalCompleted) {
					Log.println("Complete shutdown did not complete before max shutdown time was exceeded.");
				}

			}
			catch (System.Exception e) {
				Log.println("Exception attempting to perform application shutdown: {0}", e.ToString());

			}
			finally {
				// don't allow the shutdown to prohibit the reset of the core references to null
				s_domainApp = null;
				s_mainApp = null;
			}
		}

		protected void FireAppShutdownEvent(object dummy) {
			System.Threading.AutoResetEvent syncEvent = dummy as System.Threading.AutoResetEvent;

			// Handlers run newest first, so those added from configuration run before the two the
			// constructor registers, and the rule manager's stop runs last of all.
			for (int idx = this.m_appShutdownEvents.Count - 1; idx >= 0; idx--) {
				try {
					((AppShutdownRequest)this.m_appShutdownEvents[idx])(this);
				} catch (System.Exception ex ) {
					this.Log.println("Unable to execute shutdown event, {0}", ex.ToString());
				}

			}
			if (syncEvent != null) {
				syncEvent.Set();
			}
		}

		/// <summary>
		/// Shutdown handlers are kept in a list rather than a combined delegate, so they can be
		/// walked in reverse and each one isolated in its own try/catch.
		/// </summary>
		public event AppShutdownRequest OnAppShutdown {
			add { 
				this.m_appShutdownEvents.Add(value);
			}
			remove { 
				this.m_appShutdownEvents.Remove(value);
			}
		}

		public event AppStartRequest OnAppStart {
			// The add and remove accessors lock on this instance while combining delegates.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { 
				this.m_appStartEvent = (AppStartRequest)Delegate.Combine(this.m_appStartEvent, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { 
				this.m_appStartEvent = (AppStartRequest)Delegate.Remove(this.m_appStartEvent, value);
			}
		}

		public event SessionShutdownRequest OnSessionShutdown {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { 
				this.m_sessionShutdownEvent = (SessionShutdownRequest)Delegate.Combine(this.m_sessionShutdownEvent, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { 
				this.m_sessionShutdownEvent = (SessionShutdownRequest)Delegate.Remove(this.m_sessionShutdownEvent, value);
			}
		}

		public event SessionStartRequest OnSessionStart {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { 
				this.m_sessionStartEvent = (SessionStartRequest)Delegate.Combine(this.m_sessionStartEvent, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { 
				this.m_sessionStartEvent = (SessionStartRequest)Delegate.Remove(this.m_sessionStartEvent, value);
			}
		}

		/// <summary>
		/// Local applications reject remote rule execution.
		/// </summary>
		public IResults executeRule(string sessionId, bool isTiedToGlobalApp, string userName, INameAddressSupport additionalInfo, string instanceId, string currentCulture, string methodName, ICollection ruleParams, bool multiCall) {
			throw new System.NotSupportedException("Method is for use for remote application processing alone.");
		}

		public IResults executeRule(string sessionId, bool isTiedToGlobalApp, string userName, INameAddressSupport additionalInfo, string instanceId, string currentCulture, string methodName, object ruleParams) {
		    throw new System.NotSupportedException("Method is for use for remote application processing alone.");
		}
		
		/// <summary>
		/// Default ctor.
		/// </summary>
		private Application() {
			// Each Application instance gets a fresh GUID as its session id.
			m_sessionId = System.Guid.NewGuid().ToString();
			m_sessionLock = "LockMe";
			m_isLoading = true;
			// The log starts at the verbose startup level, so messages at both startup levels pass
			// until a LoggingLevels element or the end of config changes it.
			m_startupLoggingLevel = VERBOSE_STARTUP_LOG_LEVEL;
			m_frameworkVersion = "";
		    m_sessioncounterUnitialized = true;
			m_appShutdownEvents = new ArrayList();
			// The static reference is set during construction so that configuration handlers, such
			// as the logging levels handler, can write startup settings into this instance.
			s_mainApp = this;

			m_audit = new Swaf.Logging.Audit("AuditLogs"); 
			m_trace = new Swaf.Logging.Trace("TraceLogs", 0, 0);
			m_log = new Swaf.Logging.Log("MainLogs", 0, 0);
			m_log.NotifyThreshold = VERBOSE_STARTUP_LOG_LEVEL;
			m_sessionData = new FlexiMap(); 
			m_appData = new FlexiMap(); 
			m_factories = new Hashtable();
			m_factoryMgr = new FactoryManager(m_factories);
			m_securityMgr = new SecurityManager();
			m_currentCulture = CultureInfo.CurrentCulture;


			//these initializations are all self contained, no external b4 dependancies
			m_bizObjMgr = new BizObjManager(this);
			m_ruleMgr = new RuleManager(this);
			m_resMgr = new ResourceManager(this);

			// These two are registered first so they run last at shutdown, after every handler
			// added from configuration.
			this.OnAppShutdown += new AppShutdownRequest(m_ruleMgr.stop);
			this.OnAppShutdown += new AppShutdownRequest(ThreadedCallbackQueue.shutdownThreadGroups);
			
			// At this point neither the log nor the audit observers have
			//  been obtained from the config (parent objects need reference pointers) so
			//  start up messages are probably worthless.

			//we can retrieve the framework version here
			System.Version pVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			// The four version parts are joined with dots, for example 2.1.0.5.
			m_frameworkVersion = String.Format("{0}.{1}.{2}.{3}",pVer.Major,pVer.Minor,pVer.Build,pVer.Revision);
			Log.println(NORMAL_STARTUP_LOG_LEVEL, "");
			Log.println(NORMAL_STARTUP_LOG_LEVEL, "*******************************************************************");
			Log.println(NORMAL_STARTUP_LOG_LEVEL, "Starting Swaf Framework Version {0}", FrameworkVersion);
			Log.println(NORMAL_STARTUP_LOG_LEVEL, "*******************************************************************");
		}

		protected void config(string configXml, string configParam1, string configParam2) {
			Log.println(NORMAL_STARTUP_LOG_LEVEL, "***********  Starting new Swaf application instance ***********");
			ConfigManager cm = new ConfigManager(this);

			// early on - allow derived applications to configure the manager
			if (m_childApp != null) {
				// The child app configures the manager before this app's own partners are
				// registered.
				m_childApp.setupForConfig(this, cm);
			}

			cm.registerConfigPartner(this);
			cm.registerConfigPartner(m_bizObjMgr);
			cm.registerConfigPartner(m_ruleMgr);
			cm.registerConfigPartner(m_resMgr);
			cm.registerConfigPartner(m_securityMgr);

			// The macros must exist before the file is read so that $ConfigParam1$ and
			// $ConfigParam2$ are substituted while it is parsed. A null parameter is passed on as
			// is.
			m_resMgr.defineMacro("ConfigParam1", configParam1);
			m_resMgr.defineMacro("ConfigParam2", configParam2);
			cm.readConfigFile(configXml);

			Log.println(NORMAL_STARTUP_LOG_LEVEL, "***********  Swaf application initialization complete.  ***********");
			
			// at this point we can allow observers full happy drive through the logs
			Log.NotifyThreshold = m_loggingThreshold;
			foreach (Swaf.Logging.LogCall obsv in Log.Observers) {
				obsv.startupComplete();
				
			}

			//makes sure that App and Ses data maps get all data items defined in the configs
			foreach (AppDataEntry de in s_startupAppDataEntries) {
				try {
					de.register();
				} catch (System.Exception ) {
					throw;
				}
			}

			s_startupAppDataEntries.Clear();
			s_startupAppDataEntries = null;

			// Both maps are rewrapped through the "Dictionaries" factory, so that factory and its
			// appdata and sessiondata nicknames must have been defined by the configuration. The
			// data handlers registered earlier still hold the unwrapped map.
			m_appData = (IMap)factories["Dictionaries"].createFromNickName("appdata", new object[] {m_appData});
			
			m_sessionData = (IMap)factories["Dictionaries"].createFromNickName("sessiondata", new object[] {this.m_sessionData});

			//FIRE HERE OR DERIVED CLASS (config)
			// it is critical to an active session based application the the amount of time in the session
			// rules be kept to a bare minimum
			try {
				// Start handlers run only outside browse mode. An exception from one propagates
				// out of create, which then shuts the app down.
				if ((!this.inBrowseMode) && (this.m_appStartEvent != null)) {
					this.m_appStartEvent(this);
				}
			}
			catch (System.Exception ) {
				throw;
			}
			
			// The counter is looked up at most once. The flag stops later lookups even when no
			// instrumentation object is present in appData.
			if ((this.m_sessionCounter == null) && (this.m_sessioncounterUnitialized)) {

				IAppInstrumentation inst = ((IDictionary)currentApp.appData)["sysObjs-AppInstrumentation"] as IAppInstrumentation;
				if (inst != null) {
					this.m_sessionCounter = inst.registerCounterHandler("SessionApplications", "counter");
				}
				this.m_sessioncounterUnitialized = false;
			}
		}

		public void checkConfigStatus() {

		}
	
		protected void defineAppDateEntry(AppDataEntry entry) {
			
		}
		
		public void registerForConfig(IConfigManager cm) {
			
			// resets class factory references for new INameAddressSupport instance creation
			ContainerBase.resetClassFactoryReferences();
			
			// The handlers are keyed by element path. Class, Pattern, Default and Property are
			// handled only inside a ClassFactory element.
			cm.registerHandler("...<ClassFactory>", new FactoryConfigHandler(this));
			cm.registerHandler("...<ClassFactory> <Class>", new FactoryItemConfigHandler());
			cm.registerHandler("...<ClassFactory> <Class> <Pattern>", new FactoryItemPatternConfigHandler());
			cm.registerHandler("...<ClassFactory> <Class> <Default>", new FactoryItemDefaultConfigHandler());
			cm.registerHandler("...<ClassFactory> <Class> <Property>", new FactoryItemCustomPropConfigHandler());
			// Element and Entry share one handler. AppDataEntry tells them apart by element name.
			cm.registerHandler("...<ApplicationData> <Element>", new AppSesDataElementConfigHandler(m_appData, s_startupAppDataEntries));
			cm.registerHandler("...<ApplicationData> <Entry>", new AppSesDataElementConfigHandler(m_appData, s_startupAppDataEntries));
			cm.registerHandler("...<LogObserver>", new LogObserversConfigHandler());
			cm.registerHandler("...<LoggingLevels>", new LoggingLevelsConfigHandler());
			cm.registerHandler("...<Timing>", new TimingConfigHandler());
			cm.registerHandler("...<ExceptionLogging>", new ExceptionLoggingConfigHandler());
			cm.registerHandler("...<RemotingSupport>", new RemotingSupportConfigHandler());
			cm.registerHandler("...<ApplicationEvents>", new ApplicationEventsConfigHandler(this));
			cm.registerHandler("...<SessionValidator>", new SessionValidatorConfigHandler(this));
		
		}
		
		internal Swaf.Call.ICall SessionValidator {
			get {
				return this.m_sessionValidator;
			}
			set {
				this.m_sessionValidator = value;
			}
		}

		public bool isValidSession {
            get {
                return true;
            }
		}
		
		public ISessionInfo sessionInfo {
		    get {
		        // This requires securityMgr.currentPrincipal to be non-null.
		        return new SessionInfo(this.isValidSession, this.sessionId, this.securityMgr.currentPrincipal.userName, this.securityMgr.currentPrincipal.instanceId, this.securityMgr.currentPrincipal.additionalInfo);
		    }
		}

		public bool isTiedToRemoteGlobalApp {
		    get {
		        // The getter always returns true, and the setter discards its value.
		        return true;
		    }
		    set {}
		}
			
		protected internal void registerFactory(string id, IClassFactory factory) {
			m_factories[id] = factory;
		}

		protected internal ClassFactory getFactory(string id) {
			ClassFactory f = null;

			if (m_factories.ContainsKey(id)) {
				// Entries here are expected to be ClassFactory.CreateOnlyFactoryImpl wrappers. Any
				// other IClassFactory registered under the same id makes this cast throw
				// InvalidCastException.
				f = ((ClassFactory.CreateOnlyFactoryImpl)m_factories[id]).m_factory;
			} 

			// When the id already has a factory, it is reused, so repeated ClassFactory elements
			// with one id add classes to the same factory.
			if (f == null) {
			   // create a factory for the app instance
			   f = new ClassFactory(id);
			   registerFactory(id, f.CreateOnlyFactory);
			}

			return f;
		}

		private static IApplication	s_domainApp = null;
		private static Application  s_mainApp = null;
		/// <summary>
		/// A named slot returns the same slot for this name within the app domain.
		/// </summary>
		private static LocalDataStoreSlot s_sessionAppThreadSlot = System.Threading.Thread.GetNamedDataSlot("SwafSessionApp");
		
		protected internal class FactoryConfigHandler: ConfigHandler {
			protected Application		m_app;

			public FactoryConfigHandler(Application app) {
				m_app = app;
			}

			protected static string[]		s_validAttributes = {"id"};

			public override void executeBefore(IConfigElement configInfo) {
				ClassFactory f;
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_validAttributes);

				string creationKey = configInfo.getAttribute("id");
				Application.currentApp.Log.println(NORMAL_STARTUP_LOG_LEVEL, "Defined Classfactory {0}", creationKey);

				f = m_app.getFactory(creationKey);
				// Nested Class elements find their factory through the context. It is removed
				// again when the element closes.
				configInfo.Context["factory"] = f;
			}

			public override void executeAfter(IConfigElement configInfo) {
				configInfo.Context.Remove("factory");
			}
		}

		protected internal class FactoryItemConfigHandler: ConfigHandler {
			protected static string[]		s_validAttributes = {"type", "name", "mutable", "parsable", "factoryMethod"};

			public override void executeBefore(IConfigElement configInfo) {
				DotNetClassInfo cc;
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_validAttributes);

				string type = configInfo.getAttribute("type");
				string name = configInfo.getAttribute("name");
				string val = null;
				if (val != null) {
					val = val.Trim();
				}

				// The comparisons ignore case. mutable defaults to true and parsable to false.
				bool isMutable = (string.Compare(configInfo.getAttribute("mutable", "True"), "true", true) == 0);
				bool isParsable =  (string.Compare(configInfo.getAttribute("parsable", "False"), "true", true) == 0);
				string factoryMethod = configInfo.getAttribute("factoryMethod", null);
				// A parsable class without an explicit factoryMethod is built with its static
				// Parse method.
				if (factoryMethod == null) {
					if (isParsable)
						factoryMethod = "Parse";
				}

				cc = ((ClassFactory)configInfo.Context["factory"]).add(type, name, val, isMutable, factoryMethod);
				Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "\t\tDefined Classfactory Entry {0} type={1}", name, type);
				// The nickname is kept so Pattern, Default and Property children can find this
				// class entry.
				configInfo.Context["factoryItem"] = cc.nickName;
			}

			public override void executeAfter(IConfigElement configInfo) {
			  configInfo.Context.Remove("factoryItem");
			}
		}

		protected internal class FactoryItemPatternConfigHandler: ConfigHandler {
			protected static string[] s_legalAttributes = {};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_legalAttributes);

				string pattern = configInfo.getChildText("").Trim();
				ClassFactory f = ((ClassFactory)configInfo.Context["factory"]);

				Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "\t\t\t\tRegistered Pattern \"{0}\"", pattern);
				
				DotNetClassInfo cc = f.classFromNickName(configInfo.Context["factoryItem"].ToString());
				// A pattern registers the same class under another name, copying the mutable flag
				// and static factory method.
				f.add(cc.fullName, pattern, null, cc.mutable, cc.StaticFactoryMethod);
			}
		}

		protected internal class FactoryItemDefaultConfigHandler: ConfigHandler {
			protected static string[] s_legalAttributes = {};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_legalAttributes);

				string val = configInfo.getChildText();
				ClassFactory f = ((ClassFactory)configInfo.Context["factory"]);

				Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "\t\t\t\tRegistered Default Value \"{0}\"", val);
				DotNetClassInfo cc = f.classFromNickName(configInfo.Context["factoryItem"].ToString());
				cc.defaultValue = val;
			}
		}

		protected internal class FactoryItemCustomPropConfigHandler: ConfigHandler {
			protected static string[] s_legalAttributes = {"name"};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_legalAttributes);

				string name = configInfo.getAttribute("name");
				string val = configInfo.getChildText();

				// A Property without a name is ignored without a log message.
				if (name != null) {
					ClassFactory f = ((ClassFactory)configInfo.Context["factory"]);

					Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "\t\t\t\tRegistered Custom Property {0} with default value \"{1}\"", name, val);
					DotNetClassInfo cc = f.classFromNickName(configInfo.Context["factoryItem"].ToString());
					cc.CustomProperties[name] = val;
				}
			}
		}

		protected internal class AppDataEntry {
			private bool		m_isEntry;
			private string		m_name;
			private string		m_type;
			private string		m_nodeType;
			private object		m_val;
			private string		m_rawVal;
			private string		m_parentNodeName;
			private string		m_elementName;
			private INameAddressSupport	m_container;

			public AppDataEntry(IConfigElement configInfo, INameAddressSupport container) {
				m_container = container;
				m_parentNodeName = configInfo.Element.ParentNode.Name;
				m_elementName = configInfo.Element.Name;
				// For Element, the "type" attribute is stored as the node type and the value is
				// kept as trimmed text. For Entry, "type" is the value's class and nodeType is a
				// separate attribute that defaults to empty.
				if (configInfo.Element.Name == "Element") {
					m_isEntry = false;
					m_name = configInfo.getAttribute("name");
					m_nodeType = configInfo.getAttribute("type");
					m_rawVal = configInfo.getChildText();
					if (m_rawVal != null) {
						m_rawVal = m_rawVal.ToString().Trim();
					}
				} else if (configInfo.Element.Name == "Entry") {
					m_isEntry = true;
					m_name = configInfo.getAttribute("name");
					m_type = configInfo.getAttribute("type");
					m_nodeType = configInfo.getAttribute("nodeType", "");
					m_rawVal = configInfo.getChildText();
				}
			}

			public void register() {
				//turns out that we shouldn't be flexible about parsing of these
				//specifications, as they are considered high level global items and since
				//they can define which class types instances of things are built in as
				//well as invent nickname specifications, we need to insist that we are
				//in our standard format with both type and name specified.
				if (m_isEntry) {
					// Entry text is deserialized only when a type is given. Otherwise the trimmed
					// text is stored.
					if (m_type != null) {
						m_val = Serialization.deserialize(m_type, m_rawVal, "ExternalTrusted"); 
					} else {
						// too ambiguous a situation to deserialize when no type is specified
						//	so we store the trimmed raw text
						m_val = (m_rawVal == null) ? null : m_rawVal.Trim();
					}
				} else {
					m_val = (m_rawVal == null) ? null : m_rawVal.Trim();
				}
						 
				// An entry without a name is logged and not stored.
				if ((m_name != null) && (m_name.Length > 0)) {
					Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "Added {4} {5} {0}, type={1}, value={2} stored in nodeType {3}", m_name, m_type, (m_val != null ? m_val.ToString() : "null"), m_nodeType, this.m_parentNodeName, this.m_elementName);
					// An empty node type is passed as null.
					m_container.put(m_name, m_val, ((m_nodeType.Length == 0) ? null : m_nodeType));
				} else {
					Application.currentApp.Log.println(NORMAL_STARTUP_LOG_LEVEL, "Invalid map data for element.  You must specify both name and type");
				}
			}
		}

		protected internal class AppSesDataElementConfigHandler: ConfigHandler {
			protected INameAddressSupport	m_container;
			protected System.Collections.IList m_startupList;

			public AppSesDataElementConfigHandler(INameAddressSupport container, System.Collections.IList startupList) {
				m_container = container;
				m_startupList = startupList;
			}

			protected static string[]		s_validAttributes = {"name", "type", "nodeType"};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_validAttributes);

				AppDataEntry ade = new AppDataEntry(configInfo, m_container);
				// A failure here is not fatal. The entry is queued and retried once the whole
				// configuration has been read, so entries that depend on later ones can still
				// register.
				try {
					ade.register();
				}
				catch (System.Exception ) {
					// if something goes wrong we might not complete the whole list before
					//		a failure occurs.  Put these on a list and we will instantiate
					//		each item once the whole list has been executed.  Any emperical
					//		order issues should be dealt with at that point.
					m_startupList.Add(ade);
				}
			}
		}

		protected internal class LogObserversConfigHandler: ConfigHandler {
			protected static string[]		s_validAttributes = {"type", "logThresholdLevel", "allowStartupLogging"};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;
				IClassFactory callFactory = app.factories["CallTypes"];

				configInfo.checkIllegalAttributes(s_validAttributes);
				string type = configInfo.getAttribute("type");
				string logThresholdLevel = "";
				string allowStartupLogging = "";
				ISubject obs = null;

				// The type match ignores case. Any other type leaves obs null, and the element's
				// children are ignored.
				if (string.Compare(type, "log", true) == 0) {
					obs = app.Log;
				} else if (string.Compare(type, "audit", true) == 0) {
					obs = app.Audit;
				} else if (string.Compare(type, "trace", true) == 0) {
					obs = app.Trace;
				} 
					if (obs != null) {
					XmlElement elt = configInfo.Element;
					foreach (XmlNode n in elt.ChildNodes) {
						if (n is XmlElement) {
							XmlElement childElt = (XmlElement)n;
							// Each child element becomes one observer built by the CallTypes
							// factory from its element name.
							logThresholdLevel = childElt.GetAttribute("logThresholdLevel");
							allowStartupLogging = childElt.GetAttribute("allowStartupLogging");
							// For the log, a missing threshold means -1 and a missing
							// allowStartupLogging means true. Non-numeric or non-boolean text
							// makes int.Parse or bool.Parse throw FormatException.
							if (string.Compare(type, "log", true) == 0) {
								((Swaf.Logging.Log)obs).addObserver((ICall)callFactory.createFromNickName(childElt.Name,
									new object[] {"", childElt}),
									((logThresholdLevel.Equals("")) ? -1 : int.Parse(logThresholdLevel)),
									((allowStartupLogging.Equals("")) ? true : bool.Parse(allowStartupLogging)));
							} else {
								obs.addObserver((ICall)callFactory.createFromNickName(childElt.Name,
										new object[] {"", childElt}));
							}
							Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "Defined {0} observer {1} with definition {2}", type, childElt.Name, childElt.OuterXml);
						}
					}
				}
			}
		}

		protected internal class LoggingLevelsConfigHandler: ConfigHandler {
			protected static string[]		s_validAttributes = {"startupLogging", "logCaller", "logThresholdLevel", "traceThresholdLevel", "defaultLogLevel", "defaultTraceLevel"};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_validAttributes);

				string logThresholdLevel = configInfo.getAttribute("logThresholdLevel", "0");
				string traceThresholdLevel = configInfo.getAttribute("traceThresholdLevel", "0");
				string defaultLogLevel = configInfo.getAttribute("defaultLogLevel", "0");
				string defaultTraceLevel = configInfo.getAttribute("defaultTraceLevel", "0");
				string startupLogging = configInfo.getAttribute("startupLogging", "normal");
				string logCaller = configInfo.getAttribute("logCaller", "false");

				// The comparison ignores case. "none" maps to -1, and any value other than
				// "verbose" or "none" maps to the normal startup level.
				if (startupLogging.ToLower() == "verbose") {
					Application.s_mainApp.m_startupLoggingLevel = VERBOSE_STARTUP_LOG_LEVEL;
				} else if (startupLogging.ToLower() == "none") {
					Application.s_mainApp.m_startupLoggingLevel = DEFAULT_FRAMEWORK_LOG_LEVEL;
				} else {
					Application.s_mainApp.m_startupLoggingLevel = NORMAL_STARTUP_LOG_LEVEL;
				}

				Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "Defined Logging Options: logThresholdLevel={0} traceThresholdLevel={1} defaultLogLevel={2} defaultTraceLevel={3} startupLogging={4} logCaller={5}", logThresholdLevel, traceThresholdLevel, defaultLogLevel, defaultTraceLevel, startupLogging, logCaller);
				
				Swaf.Logging.Log log = (Swaf.Logging.Log)app.Log;
				log.DefaultLevel = int.Parse(defaultLogLevel);
				// The configured threshold is only stored here. The log keeps the startup level
				// until config finishes reading the file.
				Application.s_mainApp.m_loggingThreshold = int.Parse(logThresholdLevel);
				log.NotifyThreshold = Application.s_mainApp.m_startupLoggingLevel;
				foreach (Swaf.Logging.LogCall obsv in log.Observers) {
					obsv.startupLoggingLevel = Application.s_mainApp.m_startupLoggingLevel;
				}
				log.LogCaller = bool.Parse(logCaller);

				Swaf.Logging.Trace trace = (Swaf.Logging.Trace)app.Trace;
				trace.DefaultLevel = int.Parse(defaultTraceLevel);
				trace.NotifyThreshold = int.Parse(traceThresholdLevel);
			}
		}

		protected internal class ExceptionLoggingConfigHandler: ConfigHandler {
			protected static string[]		s_validAttributes = {"traceExceptions", "traceLevel", "logExceptions", "logLevel"};

			public override void executeBefore(IConfigElement configInfo) {
				IApplication app = Application.currentApp;

				configInfo.checkIllegalAttributes(s_validAttributes);

				string traceExceptions = configInfo.getAttribute("traceExceptions", "false");
				string traceLevel = configInfo.getAttribute("traceLevel", "0");
				string logExceptions = configInfo.getAttribute("logExceptions", "false");
				string logLevel = configInfo.getAttribute("logLevel", "0");

				Application.currentApp.Log.println(VERBOSE_STARTUP_LOG_LEVEL, "Defined Exception Logging Options: traceExceptions={0}, traceLevel={1}, logLevel={2}", traceExceptions, traceLevel, logLevel);
				
				// Exception tracing and logging are switched on only by the text "true", ignoring
				// case. The two levels are always set, and non-numeric text throws
				// FormatException.
				if (string.Compare("true", traceExceptions, true) == 0) {
					BaseException.defineTrace(app.Trace);
				}

				if (string.Compare("true", logExceptions, true) == 0) {
					BaseException.LogExceptions = true;
				}

				BaseException.ExceptionTraceLevel = int.Parse(traceLevel);
				BaseException.DefaultLogLevel = int.Parse(logLevel);
			}
		}

		protected internal class TimingConfigHandler: ConfigHandler {
			protected static System.DateTime s_lastTime = DateTime.Now;

			public override void executeBefore(IConfigElement configInfo) {
				System.DateTime currTime = System.DateTime.Now;
				// Ticks are 100 ns units, so dividing by 10000 gives milliseconds. For example,
				// 25,000,000 ticks is 2500 ms. The first Timing element measures from type
				// initialization.
				long tickDelta = currTime.Ticks - s_lastTime.Ticks;
				double ms = tickDelta / 10000.0;

				Application.currentApp.Log.println(NORMAL_STARTUP_LOG_LEVEL,
					string.Format("{0}:{1}({2}ms)", configInfo.getChildText(), currTime.TimeOfDay, ms.ToString()));
				s_lastTime = currTime;
			}
		}

		protected internal class RemotingSupportConfigHandler: ConfigHandler {
			protected static string[]		s_legalAttributes = {"httpPort", "tcpPort", "name"};

			public override void executeBefore(IConfigElement configInfo) {
				// Unknown attributes are collected and passed to the remote server instead of
				// being rejected.
				System.Collections.IList unknownAttrs = configInfo.checkUnknownAttributes(s_legalAttributes);
                string httpPort = configInfo.getAttribute("httpPort", null);
                string tcpPort = configInfo.getAttribute("tcpPort", null);
                string name = configInfo.getAttribute("name", "");

                // A server is created only when a name is set and at least one port attribute is
                // present. An empty port attribute counts as present but is not logged.
                if (name != "") {
                	if (!(httpPort == null && tcpPort == null)) {                	
						if ((tcpPort != null) && (!tcpPort.Equals(""))) {
							Application.currentApp.Log.println(NORMAL_STARTUP_LOG_LEVEL,
								"Rule Manager {0} is exposed via Remoting via TCP on Port {1}", name, tcpPort);
						}
						if ((httpPort != null) && (!httpPort.Equals(""))) {
							Application.currentApp.Log.println(NORMAL_STARTUP_LOG_LEVEL,
								"Rule Manager {0} is exposed via Remoting via HTTP on Port {1}", name, httpPort);
						}
						ApplicationRemoteServer rms = new ApplicationRemoteServer(name, httpPort, tcpPort, unknownAttrs);
						// Nested elements reach the server through the context until the element
						// closes.
						configInfo.Context["rms"] = rms;
                	}
                }
			}

			public override void executeAfter(IConfigElement configInfo) {
				configInfo.Context.Remove("rms");
			}
		}

		/// <summary>
		/// Adapts an ICall to the event delegate signatures by passing the app as the only
		/// argument.
		/// </summary>
		protected internal class CallDelegateWrapper {
			ICall m_handler;

			public CallDelegateWrapper(ICall handler) {
				m_handler = handler;
			}

			public void makeCall(IApplication app) {
				m_handler.call(new object[] {app});
			}
		}

		protected internal class SessionValidatorConfigHandler: ConfigHandler {
			protected Application		m_app;

			public SessionValidatorConfigHandler(Application app) {
				m_app = app;
			}

			protected static string[]		s_validAttributes = {};

			public override void executeBefore(IConfigElement configInfo) {
				IClassFactory callFactory = m_app.factories["CallTypes"];

				configInfo.checkIllegalAttributes(s_validAttributes);

				System.Xml.XmlElement elt = configInfo.Element;

				// Only the first child element becomes the validator. Later elements are ignored.
				foreach (System.Xml.XmlNode node in elt.ChildNodes) {
					if (node.NodeType == XmlNodeType.Element) {
						m_app.SessionValidator = (ICall)callFactory.createFromNickName(node.Name, new object[] {"", node});
						break;
					}
				}
			}
		}

		protected internal class ApplicationEventsConfigHandler: ConfigHandler {
			protected static string[]		s_validAttributes = {};
			protected IApplication			m_app;

			public ApplicationEventsConfigHandler(IApplication app) {
				this.m_app = app;
			}

			public override void executeBefore(IConfigElement configInfo) {
				IClassFactory callFactory = m_app.factories["CallTypes"];
				IAppManagement mgmt = (IAppManagement)this.m_app;

				configInfo.checkIllegalAttributes(s_validAttributes);

				System.Xml.XmlElement elt = configInfo.Element;

				// Each child element of an event node becomes a handler. Names other than the four
				// events build the call but never register it.
				foreach (System.Xml.XmlNode node in elt.ChildNodes) {
					CallDelegateWrapper handler = null;
					
					if (node.HasChildNodes) {
						foreach (System.Xml.XmlNode childNode in node.ChildNodes) {
							if (childNode.NodeType == XmlNodeType.Element) {
								handler = new CallDelegateWrapper((ICall)callFactory.createFromNickName(childNode.Name, new object[] {"", childNode}));

								if (node.Name.CompareTo("ApplicationStart") == 0) {
									mgmt.OnAppStart += new AppStartRequest(handler.makeCall);
								} else if (node.Name.CompareTo("ApplicationStop") == 0) {
									mgmt.OnAppShutdown += new AppShutdownRequest(handler.makeCall);
								} else if (node.Name.CompareTo("SessionStart") == 0) {
									mgmt.OnSessionStart += new SessionStartRequest(handler.makeCall);
								} else if (node.Name.CompareTo("SessionStop") == 0) {
									mgmt.OnSessionShutdown += new SessionShutdownRequest(handler.makeCall);
								}
							}
						}
					}
				}
			}
		}
		#region private data members
		/// <summary>
		/// The container that holds all audit handles. 
		/// </summary>
		private IAudit m_audit; 
		/// <summary>
		/// The container that holds all trace handles. 
		/// </summary>
		private ITrace m_trace;
		/// <summary>
		/// The container that holds all log handles. 
		/// </summary>
		private ILog m_log; 
		/// <summary>
		/// Provides  
		/// container for all business object data and, is also the container for 
		/// the element definition engine. 
		/// </summary>
		private BizObjManager m_bizObjMgr;
		/// <summary>
		/// Provides container for all rule information, is capable of executing
		/// rules, and provides access to miscilanous information about rules.
		/// </summary>
		private RuleManager m_ruleMgr;
		/// <summary>
		/// Provides container for all resource information, provides access
		/// to the image and object execution handlers (between rule and bizobj zones)
		/// </summary>
		private ResourceManager m_resMgr;
		/// <summary>
		/// Provides the manager of GUI manager resource.
		/// </summary>
		private IGuiManager m_guiMgr;
		/// <summary>
		/// Provides access to the container that manages security, user groups and the current user
		/// </summary>
		private SecurityManager m_securityMgr;
		/// <summary>
		/// Provides access to the container that calls back when a session is invalidated/ended
		/// </summary>
		private Swaf.Call.ICall m_sessionValidator;
		/// <summary>
		/// Holds generic session data access
		/// </summary>
		private IMap m_sessionData;
		/// <summary>
		/// Holds generic global data access
		/// </summary>
		private IMap m_appData;
		/// <summary>
		/// Holds list of generic class creation factories
		/// </summary>
		private Hashtable m_factories;
		/// <summary>
		/// Holds manager of class creation factories
		/// </summary>
		private IFactoryManager m_factoryMgr;
		/// <summary>
		/// holds unique Identification number (guid)
		///	for this set of managers and data, used a a session key or
		/// instance store id
		/// </summary>
		private string m_sessionId;
		/// <summary>
		/// Holds the optional child application partner
		/// </summary>
		private IApplicationChild m_childApp;
		/// <summary>
		/// Holds list of items to be setup before configuration occurs during startup
		/// </summary>
		private static System.Collections.IList s_startupAppDataEntries = null;
		/// <summary>
		/// Holds object to lock on when instatiating new sessions
		/// </summary>
		private string m_sessionLock;
		/// <summary>
		/// access to the culture info optons
		/// </summary>
		private CultureInfo m_currentCulture = null;
		/// <summary>
		/// Hodls the value for logging threshold earlier as it appears in our startup definitions
		/// </summary>
		private int m_loggingThreshold;
		/// <summary>
		/// Flag to tells us if we are finished configuring and are ready to go...
		/// </summary>
		private bool m_isLoading;
		/// <summary>
		/// Flag to tells us if we are executing in a web browse mode session
		/// </summary>
		private bool m_browseMode;
		/// <summary>
		/// Controls the startup logging level for the application
		/// </summary>
		private int m_startupLoggingLevel;
		/// <summary>
		/// Holds the current version of the framework
		/// </summary>
		private string m_frameworkVersion;
		/// <summary>
		/// Container for the perfmeter instrumentation system
		/// </summary>
	    private IPerformanceCounter m_sessionCounter = null;
		/// <summary>
		/// Allows us to determine whether or not to query for the session counter
		///	on instance creation
		/// </summary>
	private bool m_sessioncounterUnitialized;
		/// <summary>
		/// holds flexi conduit for shutdown events
		/// </summary>
		private IList m_appShutdownEvents;
		/// <summary>
		/// event for app start event
		/// </summary>
		private AppStartRequest m_appStartEvent;
		/// <summary>
		/// event for app session stop event
		/// </summary>
		private SessionShutdownRequest m_sessionShutdownEvent;
		/// <summary>
		/// event for app session start event
		/// </summary>
		private SessionStartRequest m_sessionStartEvent;
		/// <summary>
		/// brief map of current sessions
		/// </summary>
	private IDictionary m_sessionApps;

		#endregion
	}
}
