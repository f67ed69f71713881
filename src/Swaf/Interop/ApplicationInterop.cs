namespace Swaf.Interop
{
		/// <summary>
		/// Implementation of the IApplicationInterop interface, is what this App expects as a plugin to be
		/// its creator
		/// </summary>
	public class ApplicationInterop : IApplicationInterop
	{
		public ApplicationInterop()
		{}
		
		/// <summary>
		/// createApplication() is called to create an application
		/// </summary>
		public IApplication createApplication(string configXml,
											  string configParam1,
											  string configParam2)
		{
			// Creates the application only once; later calls return the existing instance and
			// their config arguments are ignored.
			if (Application.currentApp == null)
				Application.create(configXml, configParam1, configParam2);
			// Returns whatever currentApp holds after create, so a create that does not set it
			// yields null.
			return getCurrentApplication();
		}
		
        /// <summary>
        /// Gets the current application instance
        /// </summary>
		public IApplication getCurrentApplication()
		{
			return Application.currentApp;
		}

	}

	
}
