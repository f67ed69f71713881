/*
 * Starts an application inside a separate AppDomain and keeps a cross-domain reference to it. The
 * constructor builds the domain and creates Swaf.AppHelper inside it. It then subscribes stop to
 * the current application's shutdown event, so the host's shutdown also tears down the isolated
 * domain. shutdown removes that subscription, shuts down the inner application, unloads the domain
 * and writes an event-log entry.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.Security.Policy;

namespace Swaf
{
	public class IsolatedApplication
	{
		protected AppDomain m_isolatedDomain = null;
		protected AppHelper m_helper = null;
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name"></param>
		/// <param name="SwafConfigFile"></param>
		/// <param name="appBaseDirectory"></param>
		/// <param name="p1"></param>
		/// <param name="p2"></param>
		/// <param name="inBrowseMode"></param>
		public IsolatedApplication
		(
			string name,
			string SwafConfigFile,
			string appBaseDirectory,
			string p1,
			string p2,
			bool inBrowseMode
		)
		{
			AppDomainSetup ads = new AppDomainSetup();
			
			ads.ApplicationBase = appBaseDirectory;
					
			Evidence evidence = AppDomain.CurrentDomain.Evidence;
			// The new domain gets its own Evidence collection, built from the creating domain's
			// evidence.
			Evidence adevidence = new Evidence(evidence);
			m_isolatedDomain = AppDomain.CreateDomain(name, adevidence, ads);
			
			// AppHelper is constructed inside the new domain with the config file, p1, p2 and
			// browse-mode arguments. The call returns a proxy, and App reads through it.
			m_helper = ( AppHelper ) m_isolatedDomain.CreateInstanceAndUnwrap(
				typeof(IsolatedApplication).Assembly.FullName,
				"Swaf.AppHelper",
				false,
				BindingFlags.Default, 
				null,
				new object[]{SwafConfigFile, p1, p2, inBrowseMode},
				null,
				null
			);
			// The cast requires the current application to be the concrete Application type.
			Application currApp = (Application)Application.currentApp;
			currApp.OnAppShutdown += new AppShutdownRequest(this.stop);
		}
		
		/// <summary>
		/// Shut down Isolated Application
		/// </summary>
		public void shutdown()
		{
			((Application)Application.currentApp).OnAppShutdown -= new AppShutdownRequest(this.stop);
			//unload the newly created AppDomain
			((IAppManagement)m_helper.App).shutdown();
			// The inner application is shut down first, while its domain still exists; unloading
			// the domain afterwards discards everything loaded into it.
			AppDomain.Unload(m_isolatedDomain);
			
			System.Diagnostics.EventLog.WriteEntry("Swaf.IsolatedApplication.shutdown", "IsolatedApplication successfully shutdown.");
		}

		public void stop(Swaf.IApplication app)
		{
			shutdown();
		}

		public IApplication App
		{
			get
			{
				return m_helper.App;
			}
		}
	}
}
