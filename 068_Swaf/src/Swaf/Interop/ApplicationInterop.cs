/*
 * Creates the application from the given configuration only when none is current, then returns
 * whichever is current, so repeated calls leave an existing one unchanged.
 */
namespace Swaf.Interop
{
	public class ApplicationInterop: IApplicationInterop
	{
		public ApplicationInterop()
		{
		}
		#region IApplicationInterop Members

		public IApplication createApplication(string configXml, string configParam1, string configParam2)
		{
            if (Application.currentApp == null)
            {
                Application.create(configXml, configParam1, configParam2);
            }
            return getCurrentApplication();
		}

		public IApplication getCurrentApplication()
		{
			return Application.currentApp;
		}

		#endregion
	}
}
