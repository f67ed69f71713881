/*
 * A widget that lays out children, placing each by XML layout info or a location string, and looks
 * up named items.
 */
using System.Xml;

namespace Swaf.Gui
{
	public interface ILayoutManager : IGuiWidget
	{
		IGuiWidget getNamedItem(string name);
		void applyContent(object context);
		void addChild(object child, XmlElement layoutInfo);
		void addChild(object child, string location);
		void removeChild(object child);
		void showChild(object child);
	}
}
