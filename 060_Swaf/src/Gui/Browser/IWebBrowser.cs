/*
 * Browser control: navigate to a URL, read its document, and observe navigation completion.
 */
namespace Swaf.Gui.Browser
{
	public interface IWebBrowser
	{

		void navigateToUrl(string url);
		IHtmlDocument Document{ get;}
		event BrowserEvent NavigationComplete;
	}
}
