/*
 * Abstracts an HTML document: elements by id or position, child nodes, the body, script execution,
 * and a settable ready-state handler.
 */
namespace Swaf.Gui.Browser
{
	public interface IHtmlDocument
	{
		IHtmlElement this[ string id]{get;}
		IHtmlElement this[ int index]{get;}
		IHtmlElementList ChildNodes{get;}
		IHtmlElement Body{get;}
		string ReadyState{get;}
		object execScript(string script, string language);
		BrowserEvent ReadyStateChanged{get;set;}
	}
}
