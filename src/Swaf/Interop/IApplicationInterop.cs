/*
 * Creates an application from configuration XML plus two parameters, or returns the current one.
 */
namespace Swaf.Interop
{
	public interface IApplicationInterop
	{
		IApplication createApplication(string configXml, string configParam1, string configParam2);
		IApplication getCurrentApplication();
	}
}
