/*
 * A read-only list of HTML elements, indexed by position, with a Length count.
 */
namespace Swaf.Gui.Browser
{
	public interface IHtmlElementList
	{
		IHtmlElement this[ int index]{get;}
		int Length{get;}
	}
}
