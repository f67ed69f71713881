/*
 * Computes an object from an XML element; ElementName gives the element name it handles.
 */
using System.Xml;

namespace Swaf.Workflow
{
	public interface ICalcValueHandler
	{
		string ElementName{get;}
		object processElement(XmlElement ValueElement);
	}
}
