/*
 * Browser wrapper that navigates to a URL, exposes the document, and raises NavigationComplete.
 */
namespace Swaf.Gui.Browser
{
    public interface IWebBrowser
    {
        void navigateToUrl( string url );
        IHtmlDocument Document { get; }

        //events
        event BrowserEvent NavigationComplete;
    }
}
