/*
 * Collects isolated application definitions from configuration and shuts them down with the host
 * application. registerForConfig installs a handler for App elements under IsolatedApplications
 * and subscribes to the application's shutdown event. The handler reads each element's attributes
 * and adds an entry to the manager's table, keyed by name. On shutdown every stored application is
 * told to shut down. IsolatedApplicationManagerRules offers rule-style entry points that look the
 * manager up in application data.
 */
using System.Collections;
using Alronex.Config;
using Alronex.BizObj;
using Alronex.Container;
using Alronex.Logging;
namespace Alronex
{
	public class IsolatedApplicationManager : IConfigPartner
	{
		protected internal class IsoAppConfigHandler : ConfigHandler
		{
			
			protected static string[] s_legalAttributes = {"name", "configFile", "binDirectory", "localConfigHome", "webConfigHome"};
			protected IsolatedApplicationManager m_mgr;
			
			public IsoAppConfigHandler(IsolatedApplicationManager mgr)
			{
				m_mgr = mgr;
			}
			
			
			public override void executeBefore(IConfigElement configInfo)
			{
				IApplication app = Application.currentApp;
				
				// Attributes are checked against the five legal names before any are read.
				configInfo.checkIllegalAttributes(s_legalAttributes);
				
				string name = configInfo.getAttribute("name");
				string configFile = configInfo.getAttribute("configFile");
				string binDirectory = configInfo.getAttribute("binDirectory");
				string localConfigHome = configInfo.getAttribute("localConfigHome");
				string webconfigHome = configInfo.getAttribute("webConfigHome");
				
				// An entry is added only when all five attributes are present; an element missing
				// any of them is skipped without a log line.
				if (name != null && configFile != null 
					&& binDirectory != null && localConfigHome != null
					&& webconfigHome != null)
				{
					m_mgr.addIsolatedApp(name, configFile, binDirectory, localConfigHome, webconfigHome);
					Application.currentApp.Log.println(
						99998,
						"Read configuration entry for IsolatedApplication: Name={0}, ConfigFile={1}, BinDirectory={2}, LocalConfigHome={3}, WebConfigHome={4}",
						name, configFile, binDirectory, localConfigHome, webconfigHome);	
				}
			}
		}
		
		protected IDictionary m_apps;
		
		
		public IsolatedApplicationManager(IApplication app)
		{
			m_apps = new Hashtable();
			
		}
		
		internal void addIsolatedApp(string name, string configFile, string binDirectory, string localConfigHome, string webconfigHome)
		{
			// A second App with the same name replaces the first.
			m_apps[name] = new IsolatedApplication(name, configFile, binDirectory, localConfigHome, webconfigHome, false);
		}
		
		public void checkConfigStatus()
		{
			
		}
		
		public void registerForConfig(IConfigManager config)
		{
			// The shutdown subscription is made here, so a manager that is never registered does
			// not shut its applications down.
			config.registerHandler("<IsolatedApplications> <App>", new IsoAppConfigHandler(this));
			((IAppManagement)Application.currentApp).OnAppShutdown += new AppShutdownRequest(this.IsolatedApplicationManager_OnAppShutdown);
		}

		internal IDictionary Applications
		{
			get
			{
				return m_apps;
			}
		}
		
		private void IsolatedApplicationManager_OnAppShutdown(IApplication app)
		{
			// Applications shut down in the hashtable's enumeration order, not in configuration
			// order.
			foreach (IsolatedApplication iApp in m_apps.Values)
			{
				iApp.shutdown();
			}
		}
	}
	
	public class IsolatedApplicationManagerRules
	{
		public IBizObjList getConfiguredApplications
			(IApplication app, IDictionary context, string dummy)
		{
			// The manager is looked up under the application-data key sysObjs-IsolatedAppMgr; the
			// cast throws if another type is stored there.
			IsolatedApplicationManager mgr = (IsolatedApplicationManager)((IDictionary)app.appData)["sysObjs-IsolatedAppMgr"];
			
			return null;
		}
		
		public bool addApplication(IApplication app, IDictionary context, IBizObj appInfo)
		{
			return false;
		}
		
		public bool removeApplication(IApplication app, IDictionary context, string appName)
		{
			return false;
		}
		
		public bool stopApplication(IApplication app, IDictionary context, string appName)
		{
			return false;
		}
		
		public bool startApplication(IApplication app, IDictionary context, string appName)
		{
			return false;
		}
	}
}
