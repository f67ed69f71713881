/*
 * Abstracts one HTML element: its text, class, style and editability, child lookup by id or index,
 * adding and removing children, and getting, putting or invoking members by name.
 */
using System;

namespace Swaf.Gui.Browser
{

	public interface IHtmlElement
	{
		string Id{get;}
		string ClassName{get;set;}
		string InnerHtml{get;set;}
		string InnerText{get;set;}
		bool ContentEditable{get;set;}
		IHtmlStyle Style{get;}
		IHtmlElement this[string id]{get;}
		IHtmlElement this[int index]{get;}
		IHtmlElementList ChildNodes{get;}
		void appendChild(IHtmlElement child);
		void removeChild(IHtmlElement child);
		object get(String name);
		void put(String name,object val);
		object invoke(String name,params object[] p);

		BrowserEvent OnClick{get;set;}
	}
}
