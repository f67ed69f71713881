using System;
using System.Threading;
using Swaf.Container;

namespace Swaf.DataAccess
{
	public abstract class BasicConnectionItem : IConnectionItem
	{
		/// <summary>
		/// Connections set to ASCII make the bizobj formatter compare string keys
		/// culture-sensitively.
		/// </summary>
		public static readonly string ASCIIEncoding = "ASCII";
		public static readonly string UNICODEEncoding = "UNICODE";
		protected static readonly string[] validEncodingTypes = new string[] {ASCIIEncoding, UNICODEEncoding};
		protected string m_encoding = UNICODEEncoding;

		/// <summary>
		/// CTOR
		/// </summary>
		/// <param name="initialRefCount">for pooled items this is the value to set as the refCount</param>
		public BasicConnectionItem(object connection, int initialRefCount)
		{
			m_connection = connection;
			m_refCount = initialRefCount;
		}

		abstract public void forceClose();
		abstract public void beginTrans();
		abstract public void rollback();
		abstract public void commit();
		abstract public object ConnectionTrans {get;}
		abstract public bool isCacheable {get;}
		abstract public void refresh();

		protected object m_connection;
		protected int  m_refCount;
		protected bool m_holdTillFullRelease;
		protected int m_retryCount;

		protected string m_catalogName;
		protected string m_expiration;
		protected string m_key;
		protected string m_searchPath;

		public int retryCount {
			get {
				return m_retryCount;
			}
			set {
				m_retryCount = value;
			}
		}

		/// <summary>
		/// Matching is case-insensitive and stores the canonical constant; for example "ascii" is
		/// stored as "ASCII". An unknown value throws and leaves the encoding unchanged.
		/// </summary>
		public string encoding {
			get { return m_encoding; }
			set
			{
				bool valid = false;
				foreach (string item in validEncodingTypes) {
					if (string.Compare(item, value, true) == 0) {
						m_encoding = item;
						valid = true;
						break;
					}
				}
				if (!valid) {
					throw new DataRequestException("Invalid encoding type passed specified in connection definition.");
				}
			}
		}

		public void addRef() {
			// Interlocked keeps concurrent addRef and release calls from losing counts.
			Interlocked.Increment(ref m_refCount);
		}


		/// <summary>
		///		object that represents the database connection
		/// </summary>
		public object Connection
		{
			get { return m_connection;  }
		}

		/// <summary>
		/// Releases a reference to the connection.  If the reference
		/// hits 0, the connection is given the opportunity to close itself and release
		/// it's resources.
		/// </summary>
		public void release() {
			// Only the release that brings the count to exactly 0 closes. Further releases drive
			// it negative without closing again.
			int refs = Interlocked.Decrement(ref m_refCount);
			if (refs == 0) {
				close();
			}
		}

		public void close() {
			// Once closeOnForceClose has been called, close does nothing, and only a direct
			// forceClose call ends the connection.
			if (!m_holdTillFullRelease) {
				forceClose();
			}
		}

		public void closeOnForceClose() {
			m_holdTillFullRelease = true;
		}

		/// <summary>
		/// Object cacheing catalog name
		/// </summary>
		public string catalogName
		{
			get { return m_catalogName; }
			set { m_catalogName = value; }
		}
		/// <summary>
		/// Object expiration
		/// </summary>
		public string expiration
		{
			get { return m_expiration; }
			set { m_expiration = value; }
		}
		/// <summary>
		/// unique key for an object
		/// </summary>
		public string key
		{
			get { return m_key; }
			set { m_key = value; }
		}

		/// <summary>
		/// search path for the item in the current environment
		/// </summary>
		public string searchPath
		{
			get { return m_searchPath; }
			set { m_searchPath = value; }
		}

	}
}
