/*
 * A named catalog that returns an XmlElement of contents for a given name.
 */
using System.Xml;

namespace Swaf.Container
{
    public interface ICatalog
    {
        string catalogName { get; set; }

        XmlElement getCatalogContents( string name );
    }
}
