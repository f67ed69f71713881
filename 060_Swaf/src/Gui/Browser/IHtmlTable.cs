/*
 * An HTML element that also exposes its rows as an element list.
 */
namespace Swaf.Gui.Browser
{
	public interface IHtmlTable : IHtmlElement
	{
		IHtmlElementList Rows{get;}
	}
}
