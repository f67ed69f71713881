/*
 * Writes a field's string value to an XmlTextWriter, as attribute or element.
 */
using System.Xml;

namespace Swaf.BizObj
{
    public interface IBizObjXmlOutFormatter
    {
        BizObjXmlOutFormatterType FormatterType { get; }
        void Format(XmlTextWriter writer, string bizObjFieldValue);
    }
}
