/*
 * Factory for the GUI layer: builds views, widgets and business processes from XML element
 * definitions or by name, and creates a location for a widget's GUI type.
 */
using System.Xml;

namespace Swaf.Gui
{
	public interface IGuiManager
	{
		IView createView(string viewName, object viewHome, IViewHandler viewHandler, params IGuiElement[] namedItems);
		IGuiWidget createWidget(XmlElement createInfo);
		IGuiWidget createWidget(string name);
		IBusinessProcess createBusinessProcess(XmlElement createInfo, IView view);
		IBusinessProcess createBusinessProcess(string name, IView view);
		ILocation createLocationForGuiType(IGuiWidget widget, string name, object guiLocation, object helper);
		IView simpleCreateView(string viewName, object viewHome);
	}

}
