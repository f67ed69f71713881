using System.Xml;

namespace Swaf.Container
{
	public interface ICatalog
	{
		string catalogName{get;set;}
		/// <summary>
		/// Returns the named XML fragment from the catalog.
		/// </summary>
		XmlElement getCatalogContents(string name); //Get a chunk of xml
	}
}
