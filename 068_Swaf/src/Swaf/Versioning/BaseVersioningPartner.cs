using System.Collections;
using Swaf;
using Swaf.Config;

namespace Swaf.Versioning
{
	/// <summary>
	/// Provides default, no-op implementations of the versioning resolution methods.
	/// </summary>
	public abstract class BaseVersioningPartner : IConfigPartner
	{
		/// <summary>
		/// Each versioned key is separated by this string
		/// </summary>
		public const string VERSION_DELIMITER = "::";
		/// <summary>
		/// Owning application
		/// </summary>
		protected IApplication m_app;

		/// <summary>
		/// <code>true</code> if a config handlers are currently being executed.
		/// </summary>
		protected bool m_IsConfigLoading;

		/// <summary>
		/// Constructor. The application is necessary to pass through config information
		/// and other required implementation details that are dependant on the
		/// specific application. 
		/// </summary>
		/// <param name="app"></param>
		public BaseVersioningPartner(IApplication app)
		{
			// The application is kept as given; this base class never reads m_app itself, so null
			// is accepted here.
			m_app = app;
		}

		//----------------------------------------------------------------------
		// Config
		//----------------------------------------------------------------------
		/// <summary>
		/// starts the config process
		/// </summary>
		/// <param name="config">The config manager that is controlling configuration object registration.</param>
		public void registerForConfig(IConfigManager config)
		{
			// Marks configuration as in progress; checkConfigStatus clears the flag on the next
			// status change, so IsConfigLoading is true only between the two calls.
			m_IsConfigLoading = true;
		}
		/// <summary>
		/// whenever the status of the configguration changes in the app's config manager,
		/// this is called to new the object of the new status.
		/// </summary>
		public void checkConfigStatus()
		{
			// Any status change ends the loading state, whatever the new status is.
			m_IsConfigLoading = false;
		}

		public bool IsConfigLoading
		{
			get {return m_IsConfigLoading;}
		}
		
		/// <summary>
		/// Resolves a versioned key value
		/// </summary>
		/// <param name="app"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		public abstract string resolve(IApplication app, string key);

		/// <summary>
		/// Resolves a versioned key value
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public abstract string resolve(string key);


		/// <summary>
		/// Resolves a versioned key value with the context/environment in which the
		/// value is being resolved. 
		/// </summary>
		/// <param name="app"></param>
		/// <param name="key"></param>
		/// <param name="callContext">Contextual/Environement information about the
		/// point in which the versioned value is being looked for. Implementations may ignore it.</param>
		/// <returns></returns>
		public virtual string resolve(IApplication app, string key, string callContext)
		{
			// The default ignores callContext; overrides that need the context must replace this
			// overload.
			return resolve(app,key);
		}
		
		/// <summary>
		/// Resolves a versioned key value with the context/environment in which the
		/// value is being resolved
		/// </summary>
		/// <param name="key"></param>
		/// <param name="callContext">Contextual/Environement information about the
		/// point in which the versioned value is being looked for. Implementations may ignore it.</param>
		/// <returns></returns>
		public virtual string resolve(string key, string callContext)
		{
			// Overloads without an application resolve against Application.currentApp, so the
			// result depends on which application is current on the calling thread.
			return resolve(Application.currentApp, key, callContext);
		}

		/// <summary>
		/// Resolves a versioned path.
		/// </summary>
		/// <param name="app"></param>
		/// <param name="basePath"></param>
		/// <returns></returns>
		public virtual string resolvePath(IApplication app, string basePath)
		{
			// With no versioning the base path is returned unchanged, including null.
			return basePath;
		}

		/// <summary>
		/// Resolves a versioned path.
		/// </summary>
		/// <param name="basePath">The original, non-versioned path.</param>
		/// <returns>The versioned path that contains the file for the key <code>key</code>.</returns>
		public virtual string resolvePath(string basePath)
		{
			// Forwards to the application overload, so an override of that overload also covers
			// this one.
			return resolvePath(Application.currentApp, basePath);
		}

		/// <summary>
		/// Resolves a versioned path.
		/// </summary>
		/// <param name="app"></param>
		/// <param name="basePath"></param>
		/// <param name="callContext">Contextual/Environement information about the
		/// point in which the versioned value is being looked for. Implementations may ignore it.</param>
		/// <returns></returns>
		public virtual string resolvePath(IApplication app, string basePath, string callContext)
		{
			// The default drops callContext and defers to the two-argument overload.
			return resolvePath(app, basePath);
		}

		/// <summary>
		/// Resolves a versioned path.
		/// </summary>
		/// <param name="basePath">The original, non-versioned path.</param>
		/// <param name="callContext">Contextual/Environement information about the
		/// point in which the versioned value is being looked for. Implementations may ignore it.</param>
		/// <returns>The versioned path that contains the file for the key <code>key</code>.</returns>
		public virtual string resolvePath(string basePath, string callContext)
		{
			// Uses Application.currentApp, then goes through the context overload so overrides of
			// either one take effect.
			return resolvePath(Application.currentApp, basePath, callContext);
		}

		/// <summary>
		/// Returns version information for the given key and path. The default
		/// implementation returns null.
		/// </summary>
		/// <param name="app"></param>
		/// <param name="key"></param>
		/// <param name="basePath"></param>
		/// <param name="callContext"></param>
		/// <returns></returns>
		public virtual IList getVersionInfo(IApplication app, string key, string basePath, string callContext)
		{
			// Callers must handle null, because the base class has no version information to
			// report.
			return null;
		}
	}
}
