/*
 * Contract for a parent that returns a named child element and can optionally create it.
 */
using System.Xml;

namespace Swaf.BizObj.xml {

	public interface IXmlNodeParent {
		XmlElement getChildElement(string name, bool createIfNeeded);
	}
}
