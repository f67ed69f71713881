/*
 * A view is a GUI element with a layout template and a map-based document. It offers named
 * elements and objects, child placement, moving to another view, and closing.
 */
using System.Xml;
using Swaf.Container;

namespace Swaf.Gui
{
	public interface IView : IGuiElement, ILayoutTemplateHandler
	{
		IMap Document{ get;}

		void addChild(object child, string location);
		void applyContent(object context);
		void defineNamedItem(string name, IGuiElement item);
		IGuiElement namedElement(string name);
		object namedObject(string name);
		XmlElement getLayoutTemplate(string templateName);
		void close();
		void gotoView(string viewName);
	}
}
