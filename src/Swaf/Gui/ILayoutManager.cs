/*
 * A widget that arranges children. It finds named items and places children by XML layout info or
 * a location string. It removes or shows children and applies content.
 */
using System.Xml;

namespace Swaf.Gui
{
    ///<summary>A widget that arranges child widgets.</summary>
    public interface ILayoutManager : IGuiWidget
    {
        IGuiWidget getNamedItem( string name );

        void applyContent( object context );

        void addChild( object child, XmlElement layoutInfo );

        void addChild( object child, string location );

        void removeChild( object child );

        void showChild( object child );
    }
}
