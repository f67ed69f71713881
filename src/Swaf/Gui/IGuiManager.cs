/*
 * Factory for views, widgets and business processes. Widgets and business processes are created
 * from an XmlElement description or by name, and business processes are always created against a
 * view. It also builds a location for a widget's GUI type, and simpleCreateView makes a view from
 * just a name and home.
 */
using System.Xml;

namespace Swaf.Gui
{
    ///<summary>Creates views, widgets and business processes.</summary>
    public interface IGuiManager
    {
        IView createView( string viewName, object viewHome, IViewHandler viewHandler, params IGuiElement[] namedItems );

        IGuiWidget createWidget( XmlElement createInfo );

        IGuiWidget createWidget( string name );

        IBusinessProcess createBusinessProcess( XmlElement createInfo, IView view );

        IBusinessProcess createBusinessProcess( string name, IView view );

        ILocation createLocationForGuiType( IGuiWidget widget, string name, object guiLocation, object helper );

        IView simpleCreateView( string viewName, object viewHome );
    }
}
