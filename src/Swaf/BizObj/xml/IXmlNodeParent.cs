/*
 * Finds a named child XmlElement and can create it when it is missing.
 */
using System.Xml;

namespace Swaf.BizObj.xml
{
    public interface IXmlNodeParent
    {
        XmlElement getChildElement(string name, bool createIfNeeded);
    }
}
