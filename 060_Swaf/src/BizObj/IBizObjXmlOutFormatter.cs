/*
 * Writes one field value to an XmlTextWriter and reports whether its style is attribute, element
 * or default.
 */
using System;
using System.Xml;

namespace Swaf.BizObj
{
	public enum BizObjXmlOutFormatterType {Attribute, Element, Default};

	/// <summary>
	/// Summary description for IBizObjXmlOutFormatter.
	/// </summary>
	public interface IBizObjXmlOutFormatter
	{
		BizObjXmlOutFormatterType FormatterType { get; }

		void Format(XmlTextWriter writer, string bizObjFieldValue);
	}
}
