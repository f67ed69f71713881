using System.Xml;

namespace Swaf.Gui
{
    /// <summary>
    /// Interface for a layout manager.
    /// </summary>
    public interface ILayoutTemplateHandler
    {
        /// <summary>
        /// The layout template XML.
        /// </summary>
        XmlElement LayoutTemplate{ get; set; }
    }
}
