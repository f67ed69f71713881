/*
 * Represents a web service request as a catalog item. The four ICatalogItem properties store the
 * catalog name, expiration, key and search path used for DAR caching, and isCacheable reports
 * true. The request members return fixed values: execute, get, getXml and Xml return null, and
 * containsField returns false.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections;
using Swaf;
using Swaf.Container;

namespace Swaf.DataAccess
{
    /// <summary>  
    /// Basic request to support calls to external Web Services, e.g. those that provide
    /// data but take no other action on the target, originator server.
    /// 
    /// New in 1.7.1
    /// </summary>
    public class WebServiceRequest : IDataRequest, INameAddressSupport, System.Collections.IEnumerable, ICatalogItem
    {
        protected string m_url;
        protected string m_body;
        // DAR cache support
        protected string m_catalogName;
        protected string m_expiration;
        protected string m_key;
        protected string m_searchPath;

        public WebServiceRequest(XmlElement req,
                              string            catalogName)
        {

        }

        public IDataResponse execute(INameAddressSupport info)
        {
            return null;
        }

        /// <summary>
        /// The IDictionary execute is an explicit IDataRequest implementation, reachable only
        /// through that interface, and returns null like the public overload.
        /// </summary>
        IDataResponse IDataRequest.execute(IDictionary info)
        {
            return null;
        }

        public bool containsField(string nameAddress)
        {
            return false;
        }

        public bool isGetOnly
        {
            get { return true; }
        }

        public XmlSerializationSupport SerializationSupport
        {
            // Serializes as a value, whereas DecoratedDataRequest serializes as an element.
            get { return XmlSerializationSupport.SerializeAsValue; }
        }

        public void put(string nameAddress, object val, object extraInfo)
        {

        }

        /// <summary>
        /// This two-argument put is reachable only through INameAddressSupport; the three-argument
        /// put is public.
        /// </summary>
        void INameAddressSupport.put(string nameAddress, object val)
        {

        }

        public string getXml(string options)
        {
            return null;
        }

        public object get(string nameAddress, object oneArg)
        {
            // Both shorter get overloads wrap their arguments into an array and forward to the
            // params overload, which returns null.
            return get(nameAddress, new object[] { oneArg });
        }

        public object get(string nameAddress)
        {
            return get(nameAddress, new object[] { });
        }

        public object get(string nameAddress, params object[] infoArgs)
        {
            return null;
        }

        public string Xml
        {
            get { return null; }
        }

        #region ICatalogItem Members

        public string catalogName
        {
            // These four properties only store what callers assign; the constructor sets none of
            // them, so each starts null.
            get { return m_catalogName; }
            set { m_catalogName = value; }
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

        public bool isCacheable
        {
            // Returns true for every instance, whatever expiration and key values are held.
            get { return true; }
        }
        #endregion
        #region IEnumerable Members

        public System.Collections.IEnumerator GetEnumerator()
        {
            return null;
        }

        #endregion
    }
}
