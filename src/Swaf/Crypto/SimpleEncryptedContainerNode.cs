/*
 * Implements the name-address container and enumeration contracts with members that keep no state:
 * field lookups report false, every put discards its input, every get and both XML members return
 * null, serialization support is None, and the enumerator returned is null.
 */
using System.Collections;

using Swaf.Container;


namespace Swaf.Crypto {
  /// <summary>
  /// A private member of the encrypted container model.
  /// </summary>
  public class SimpleEncryptedContainerNode : INameAddressSupport, IEnumerable {
    // Construction
    public SimpleEncryptedContainerNode() {}

    // INameAddressSupport implementation

    public bool containsField(string nameAddress) { return false; }

    public bool isGetOnly { get { return false; } }

    public XmlSerializationSupport SerializationSupport {
      get { return XmlSerializationSupport.None; }
    }

    public void put(string nameAddress, object val, object extraInfo) {}

    /// <summary>
    /// Explicit interface implementation, so it is reachable only through an INameAddressSupport
    /// reference; it discards its input like the public three-argument put.
    /// </summary>
    void INameAddressSupport.put(string nameAddress, object val) {}

    public string getXml(string options) { return null; }

    public object get(string nameAddress) { return null; }

    object INameAddressSupport.get(string nameAddress, object oneArg) { return null; }

    object INameAddressSupport.get(string nameAddress, params object[] infoArgs) { return null; }

    public string Xml { get { return null; } }

    public IEnumerator GetEnumerator() { return null; }
  }
}
