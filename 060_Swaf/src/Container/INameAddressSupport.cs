/*
 * Name-based access to an object: get and put by name or address with optional extra arguments, a
 * read-only flag, XML output and a field-presence check. The XmlSerializationSupport enum gives
 * None, attribute or element as serialization modes.
 */
using System.Collections;

namespace Swaf.Container
{
	/// <summary>
	/// Summary description for INameAddressSupport.
	/// </summary>
	public interface INameAddressSupport : IEnumerable
	{
		object get(string name);
		object get(string name, object oneArg);
		object get(string name, params object [] p);
		void put(string name, object newValue);
		void put(string nameAddress, object val, object extraInfo);
		bool isGetOnly { get; }
		XmlSerializationSupport SerializationSupport { get; }
		string Xml { get; }
		string getXml(string options);
		bool containsField(string nameAddress);
	}

	public enum XmlSerializationSupport { None, AsAttribute, AsElement };
}
