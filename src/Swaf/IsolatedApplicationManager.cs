/*
 * Keeps a table of isolated applications read from configuration and shuts them down when the
 * hosting application shuts down. registerForConfig installs a handler for App elements under
 * IsolatedApplications and subscribes to the host's shutdown event. Each complete App entry
 * creates an IsolatedApplication stored under its name.
 */
using System.Collections;
using System.Web;
using System.Web.Services;
using System.Web.Caching;
using System.Security;

using Swaf;
using Swaf.Container;
using Swaf.Config;
using Swaf.DataAccess;
using Swaf.Call;
using Swaf.BizRule;
using Swaf.BizRule.ThreadedQueue;
using Swaf.BizObj;


namespace Swaf {
    public class IsolatedApplicationManager : IConfigPartner {
        public IsolatedApplicationManager(IApplication app) {
            m_apps = new Hashtable();
        }

        /// <summary>
        /// Storing by name replaces any earlier application with the same name.
        /// </summary>
        internal void addIsolatedApp(string name, string configFile, string binDirectory, string localConfigHome, string webconfigHome) {
            m_apps[name] = new IsolatedApplication(name, configFile, binDirectory, localConfigHome, webconfigHome, false);
        }
        public void checkConfigStatus() {
        }

        protected internal class IsoAppConfigHandler : ConfigHandler {
            public IsoAppConfigHandler(IsolatedApplicationManager mgr) {
                m_mgr = mgr;
            }
            /// <summary>
            /// Attributes are checked against the legal list first. An entry missing any of the
            /// five attributes is skipped without a log line.
            /// </summary>
            public override void executeBefore(IConfigElement configInfo) {
                IApplication app = Application.currentApp;
                configInfo.checkIllegalAttributes(s_legalAttributes);
                string name = configInfo.getAttribute("name");
                string configFile = configInfo.getAttribute("configFile");
                string binDirectory = configInfo.getAttribute("binDirectory");
                string localConfigHome = configInfo.getAttribute("localConfigHome");
                string webConfigHome = configInfo.getAttribute("webConfigHome");
                if (name != null && configFile != null && binDirectory != null && localConfigHome != null && webConfigHome != null) {
                    m_mgr.addIsolatedApp(name, configFile, binDirectory, localConfigHome, webConfigHome);
                    Application.currentApp.Log.println(Application.VERBOSE_STARTUP_LOG_LEVEL, "Read configuration entry for IsolatedApplication: Name={0}, ConfigFile={1}, BinDirectory={2}, LocalConfigHome={3}, WebConfigHome={4}", name, configFile, binDirectory, localConfigHome, webConfigHome);
                }
            }
            protected static string[] s_legalAttributes = new string[] {"name", "configFile", "binDirectory", "localConfigHome", "webConfigHome"};
            protected IsolatedApplicationManager m_mgr;
        }
        public void registerForConfig(IConfigManager config) {
            config.registerHandler("<IsolatedApplications> <App>", new IsoAppConfigHandler(this));
            ((IAppManagement)(Application.currentApp)).OnAppShutdown += new AppShutdownRequest(IsolatedApplicationManager_OnAppShutdown);
        }
        internal IDictionary Applications {
            get {
                return m_apps;
            }
        }

        /// <summary>
        /// Shuts down every configured isolated application when the host application shuts down.
        /// </summary>
        private void IsolatedApplicationManager_OnAppShutdown(IApplication app) {
            foreach (IsolatedApplication iapp in m_apps.Values) iapp.shutdown();
        }
        protected IDictionary m_apps;
    }

    public class IsolatedApplicationManagerRules {
        public IBizObjList getConfiguredApplications(IApplication app, IDictionary context, string dummy) {
            // The manager is read from application data under the sysObjs-IsolatedAppMgr key.
            IsolatedApplicationManager iam = (IsolatedApplicationManager)app.appData["sysObjs-IsolatedAppMgr"];
            return null;
        }
        public bool addApplication(IApplication app, IDictionary context, IBizObj appInfo) {
            return false;
        }
        public bool removeApplication(IApplication app, IDictionary context, string appName) {
            return false;
        }
        public bool stopApplication(IApplication app, IDictionary context, string appName) {
            return false;
        }
        public bool startApplication(IApplication app, IDictionary context, string appName) {
            return false;
        }
    }
}
