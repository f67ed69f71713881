/*
 * Holds a settable XML element used as a layout template.
 */
using System.Xml;

namespace Swaf.Gui
{
	public interface ILayoutTemplateHandler
	{
		XmlElement LayoutTemplate{ get;set;}
	}

}
