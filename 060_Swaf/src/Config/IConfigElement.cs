/*
 * One parsed XML config element: its XmlElement, a context dictionary and its source position,
 * attribute and child-text reads with optional defaults, and checks against a list of legal
 * attribute names.
 */
using System.Collections;
using System.Xml;

namespace Swaf.Config
{
	/// <summary>
	/// Summary description for ConfigNode.
	/// </summary>
	public interface IConfigElement
	{
		IDictionary Context { get; }
		XmlElement Element { get; }
		int LineNumber { get; }
		int LinePosition { get; }
		string getAttribute(string name);
		string getAttribute(string name, string defaultValue);
		string getChildText();
		string getChildText(string defaultValue);
		void checkIllegalAttributes(string [] legalAttributes);
		IList checkUnknownAttributes(string [] legalAttributes);

	}
}
