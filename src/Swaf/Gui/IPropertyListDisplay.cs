/*
 * A display whose items are defined by name and type strings.
 */
namespace Swaf.Gui
{
    public interface IPropertyListDisplay
    {
        void defineItem( string name, string type );
    }
}
