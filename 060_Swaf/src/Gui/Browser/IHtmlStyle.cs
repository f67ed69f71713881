/*
 * Exposes an element's background colour and display style as strings.
 */
namespace Swaf.Gui.Browser
{
	public interface IHtmlStyle
	{
		string BackgroundColor{get;set;}
		string Display{get;set;}
	}

}
