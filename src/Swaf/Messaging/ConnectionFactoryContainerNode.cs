namespace Swaf.Messaging
{
	using System.Collections;
	using System.Text.RegularExpressions;
	using System.Xml;
	using Swaf.Container;

	/// <summary>
	/// Represents a messaging connection from a CatalogContainer that uses ConnectionFactoryContainerContainer.
	/// </summary>
	public class ConnectionFactoryContainerNode : INameAddressSupport, IEnumerable, ICatalogItem
	{
		#region Fields
		protected string m_catalogName;
		protected string m_expiration = null;
		protected string m_key = null;
		protected string m_searchPath = null ;
		protected QueueConnectionInfo m_connection;
		#endregion

		/// <summary>
		/// Create an instance with a regex match result.
		/// </summary>
		/// <param name="mr">Match results from the regular expression.</param>
		/// <param name="extraInfo">Xml element holding the connection settings.</param>
		public ConnectionFactoryContainerNode(System.Text.RegularExpressions.Match mr , object extraInfo)
		{
			// Any other extraInfo leaves m_connection and the catalog name null, so every get
			// returns null.
			if (extraInfo != null && extraInfo is XmlElement)
			{
				XmlElement el=(XmlElement)extraInfo;
				m_connection = new QueueConnectionInfo(el);
			}
		}
		/// <summary>
		/// Create an instnace using Xml.
		/// </summary>
		/// <param name="el">Xml</param>
		/// <param name="catalogName">Name of the catalog.</param>
		public ConnectionFactoryContainerNode(XmlElement el , string catalogName)
		{
			m_catalogName = catalogName;
			m_connection = new QueueConnectionInfo(el);
		}
		/// <summary>
		/// Does nothing.
		/// </summary>
		/// <param name="nameAddress">Not used</param>
		/// <param name="val">Not used</param>
		public void put(string nameAddress , object val)
		{
			// do nothing
		}

		/// <summary>
		/// Does nothing.
		/// </summary>
		/// <param name="nameAddress">Not used</param>
		/// <param name="val">Not used</param>
		/// <param name="extraInfo">Not Used</param>
		public void put(string nameAddress , object val ,object extraInfo)
		{
			// do nothing
		}
		/// <summary>
		/// Gets the MessagingConnectionInfo instance regardless of whatever
		/// arguments are passed.
		/// </summary>
		/// <param name="nameAddress">Ignored.</param>
		/// <param name="oneArg">Ignored.</param>
		public object get(string nameAddress , object oneArg)
		{
			// Every get overload returns the same connection whatever name or arguments are
			// passed.
			return m_connection;
		}
		/// <summary>
		/// Gets the MessagingConnectionInfo instance regardless of whatever
		/// arguments are passed.
		/// </summary>
		/// <param name="nameAddress">Ignored.</param>
		public object get(string nameAddress)
		{
			return m_connection;
		}
		/// <summary>
		/// Gets the MessagingConnectionInfo instance regardless of whatever
		/// arguments are passed.
		/// </summary>
		/// <param name="nameAddress">Ignored.</param>
		/// <param name="infoArgs">Ignored.</param>
		public object get(string nameAddress , params object [] infoArgs)
		{
			return m_connection;
		}
		
		#region INameAddressSupport Members
		/// <summary>
		/// Returns false.
		/// </summary>
		public bool isGetOnly
		{
			get
			{
				// Reports writable, though both put overloads accept and discard values.
				return false;
			}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.None;
			}
		}

		public string Xml
		{
			get
			{
				return null;
			}
		}
		public string getXml(string options)
		{
			return null;
		}
		public bool containsField(string nameAddress)
		{
			// Always false, even though get answers for any name.
			return false;
		}

		#endregion

		#region ICatalogItem Members
		/// <summary>
		/// Set only by the XmlElement constructor or by this setter.
		/// </summary>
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
			get
			{
				return m_expiration;
			}
			set
			{
				m_expiration = value;
			}
		}

		public string key
		{
			get
			{
				return m_key;
			}
			set
			{
				m_key = value;
			}
		}

		public string searchPath
		{
			get
			{
				return m_searchPath;
			}
			set
			{
				m_searchPath = value;
			}
		}

		/// <summary>
		/// Always cacheable, since the connection never changes after construction.
		/// </summary>
		public bool isCacheable
		{
			get
			{
				return true;
			}
		}
		#endregion

		#region IEnumerable Members
		public IEnumerator GetEnumerator()
		{
			// Returns null rather than an empty enumerator, so callers must not iterate it with
			// foreach.
			return null;
		}
		#endregion
	}
}
