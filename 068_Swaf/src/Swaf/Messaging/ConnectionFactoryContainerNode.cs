/*
 * Catalog item that wraps one QueueConnectionInfo built from an XML element. It can be created as
 * a catalog with a name, or as a category from a regex match plus extra data. Every get overload
 * returns that connection, whatever address or arguments are passed. The put overloads do nothing.
 * The catalog name, expiration, key and search path are plain stored values for the caching
 * catalog.
 */
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf.Container;

namespace Swaf.Messaging
{
	public class ConnectionFactoryContainerNode 
                    : INameAddressSupport, IEnumerable, ICatalogItem
	{
    protected string m_catalogName; //required unless we inherit from AbstractCacheCatalogItem (which lives in the client)
    protected QueueConnectionInfo m_connection; 
    protected string m_expiration;
    protected string m_key;
    protected string m_searchPath;


    //use this when the FC is used as a <Category>
    public ConnectionFactoryContainerNode(Match mr, object extraInfo)
    {
      // The match is not used here. The connection is built only when the extra data is an
      // XmlElement, so in every other case get returns null.
      if (extraInfo != null && extraInfo is XmlElement) 
      {
        XmlElement el = (XmlElement) extraInfo;
        m_connection = new QueueConnectionInfo(el);
      }
    }

    //use this when the FC is used as a <Catalog>
    public ConnectionFactoryContainerNode(XmlElement el, string catalogName)
    {
      m_catalogName = catalogName;
      m_connection = new QueueConnectionInfo(el);
	  }

    #region INameAddressSupport Members

    public void put(string nameAddress, object val)
    {
    }

    public void put(string nameAddress, object val, object extraInfo)
    {
    }

    /// <summary>
    /// Ignores the address and argument and returns the one shared connection object.
    /// </summary>
    public object get(string nameAddress, object oneArg) 
    {
      return m_connection;
    }

    public object get(string nameAddress)
    { 
      return m_connection;
    }

    public object get(string nameAddress, params object[] infoArgs)
    {
      return m_connection;
    }

    public bool isGetOnly
    { 
      get { return false; } 
    }

    public XmlSerializationSupport SerializationSupport
    {
      get { return XmlSerializationSupport.Nothing; }
    }

    public string Xml 
    {
      get { return null; }
    }

    public string getXml(string options)
    {
      return null;
    }

    public bool containsField(string nameAddress) 
    {
      return false;
    }

    #endregion

    public string catalogName
    {
      get
      {
        return m_catalogName;
      }
      set
      {
        m_catalogName = value;
      }
    }

    public string expiration 
    { 
      get { return m_expiration; } 
      set { m_expiration = value; } 
    }

    public string key
    {
      get { return m_key; }
      set { m_key = value; }
    }

    public string searchPath
    {
      get { return m_searchPath; }
      set { m_searchPath = value; }
    }

    /// <summary>
    /// Always reports the item as cacheable.
    /// </summary>
    public bool isCacheable { get { return true; } } //not relevant when used as a catalog

    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return null;
    }

    #endregion
  }
}
