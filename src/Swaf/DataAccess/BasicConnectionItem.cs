using System;
using System.Threading;
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>
	/// Abstract base class for a connection catalog item that wraps a connection to a legacy data source.
	/// </summary>
	public abstract class BasicConnectionItem : IConnectionItem, IRefreshableCatalogItem
	{
		//== ICatalogItem Members
		public abstract object ConnectionTrans{ get; }
		/// <summary>
		/// Connection wrapper shared by reference count; the first holder is counted through the
		/// initial count passed to the constructor.
		/// </summary>
		public abstract bool isCacheable{ get; }
		public abstract void refresh();
		public int retryCount
		{
			get
			{
				return m_retryCount;
			}
			set
			{
				m_retryCount = value;
			}
		}
		//==

		protected object m_connection;
		protected int m_refCount;

		/// <summary>
		/// When set, close and release at zero leave the connection open and only forceClose shuts
		/// it.
		/// </summary>
		protected bool m_holdTillFullRelease = false;
		protected int m_retryCount = 0;

		protected string m_encoding = UNICODEEncoding;
		protected string m_catalogName = null;
		protected string m_expiration = null;
		protected string m_key = null;
		protected string m_searchPath = null;

		public static readonly string ASCIIEncoding = "ASCII";
		public static readonly string UNICODEEncoding = "UNICODE";

		protected static readonly string[] validEncodingTypes = new string[] { ASCIIEncoding, UNICODEEncoding };

		public BasicConnectionItem( object connection, int initialRefCount )
		{ 
			m_connection = connection;
			m_refCount = initialRefCount;
		}

		public string encoding
		{
			get
			{
				return m_encoding;
			}
			set
			{
				bool found = false;
				foreach ( string s in validEncodingTypes )
				{
					// The match ignores case but stores the canonical spelling, so "ascii" is kept
					// as "ASCII".
					if ( String.Compare( s, value, true ) == 0 )
					{
						m_encoding = s;
						found = true;
						break;
					}
				}

				if ( !found )
					throw new DataRequestException( "Invalid encoding type passed specified in connection definition." );
			}
		}
		
		/// <summary>
		/// Adds a reference to the reference count for this connection instance.
		/// Used by <see cref="ConnectionCatalog"/>.
		/// </summary>
		public void addRef()
		{
			Interlocked.Increment( ref m_refCount );
		}

		public System.Data.IDbConnection Connection
		{
			get
			{
				return m_connection as System.Data.IDbConnection;
			}
		}
	
		/// <summary>
		/// Decrements the reference count and closes the connection on zero.
		/// Used by <see cref="ConnectionCatalog"/>.
		/// </summary>
		public void release()
		{
			// Closes only on the exact move to zero; further release calls drive the count
			// negative and never close again.
			if ( Interlocked.Decrement( ref m_refCount ) == 0 )
				this.close();
		}

		/// <summary>
		/// Closes the underlying connection unless it is being held.
		/// </summary>
		public void close()
		{
			if ( !m_holdTillFullRelease )
				this.forceClose();
		}

		/// <summary>
		/// Closes the underlying connection without checking refcount, session status, etc...
		/// </summary>
		public abstract void forceClose();

		public abstract void beginTrans();
		public abstract void rollback();
		public abstract void commit();

		/// <summary>
		/// Indicates that the close method will not actually close the underlying source;
		/// only forceClose will close it.
		/// </summary>
		public void closeOnForceClose()
		{
			m_holdTillFullRelease = true;
		}

		//==

		public string catalogName
		{
			set { m_catalogName = value; }
			get { return m_catalogName; }
		}

		public string expiration
		{
			set { m_expiration = value; }
			get { return m_expiration; }
		}

		public string key
		{
			set { m_key = value; }
			get { return m_key; }
		}

		public string searchPath
		{
			set { m_searchPath = value; }
			get { return m_searchPath; }
		}

	}
}
