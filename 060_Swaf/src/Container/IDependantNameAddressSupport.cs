/*
 * Mirrors the INameAddressSupport members with an extra leading parent argument. Because the
 * parent is passed on every call, one implementation can answer name-based get, put, XML and field
 * queries for many parent objects.
 */
namespace Swaf.Container
{
	/// <summary>
	/// Summary description for IDependantNameAddressSupport.
	/// </summary>
	public interface IDependantNameAddressSupport
	{
		void put(object parent, string nameAddress, object val);
		void put(object parent, string nameAddress, object val, object extraInfo);
		object get(object parent, string nameAddress, params object [] infoArgs);
		object get(object parent, string nameAddress, object oneArg);
		object get(object parent, string nameAddress);

		bool getIsGetOnly(object parent, string name);

		XmlSerializationSupport getSerializationSupport(object parent, string name);
		string getXml(object parent, string name, string options);

		bool containsField(object parent, string name, string nameAddress);
	}
}
