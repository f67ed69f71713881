using System;
using System.Collections;
using System.Xml;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizRule;
using Swaf.Container;

namespace Swaf.Container
{
	/// <summary>
	/// Implements a state container backed by a fleximap which will return the result
	/// of an executed rule as the value indexed for the catalogname/key pair.
	/// Since the rule is a function of the catalogname only, only one loaded rule per catalogname
	/// is allowed.  The rule is invoked with a FlexiMap argument holding the catalog, method,
	/// key, params and extraInfo members.
	/// </summary>
	public class RuleCatalogContainerNode
		: IMap, ICatalog
	{
		protected String m_catalogName = null;
		protected String m_cacheType = null;
		protected String m_ruleName = null;

		protected FlexiMap m_map;
		protected bool m_usingSpecifiedClassFactory;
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
		public System.Xml.XmlElement getCatalogContents( string fullName )
		{
			return null;
		}
		/// <summary>
		/// Group 1 is the rule name and group 2 the cache type. A successful Match always has group
		/// 0, so a pattern with one capture group gives a count of 2 and one with two capture groups
		/// gives a count of 3.
		/// </summary>
		public RuleCatalogContainerNode( Match mr, object[] extraInfo )
		{
			if ( mr.Groups.Count == 2 || mr.Groups.Count == 3 )
			{
				m_ruleName = mr.Groups[1].Value;
				m_map = new FlexiMap();
				// With any other group count no fields are set, leaving the rule name null and
				// every later get or put running a rule with no name.
				if ( mr.Groups.Count == 3 )
					m_cacheType = mr.Groups[2].Value;
			}
		}

		/// <summary>
		/// Always false, because answers come only from running the rule; callers have to call get
		/// instead.
		/// </summary>
		public bool containsField( string nameAddress )
		{
			return false;
		}

		public bool isGetOnly
		{
			get { return false; }
		}

		public XmlSerializationSupport SerializationSupport
		{
			get { return XmlSerializationSupport.None; }
		}

		public void put( string nameAddress, object val, object extraInfo )
		{
			INameAddressSupport args = new FlexiMap();
			args.put( "catalog", m_catalogName );
			args.put( "method", "put" );
			args.put( "key", nameAddress );
			args.put( "params", val );
			args.put( "extraInfo", extraInfo );

			// The rule gets one FlexiMap with catalog, method, key, params and extraInfo; method
			// tells it whether this is a put or a get.
			IResults res = ((ISimpleRuleExecutor)Application.currentApp.ruleMgr).execute( m_ruleName, new object[]{ args } );

			if ( res.ExceptionInfo != null )
			{
				// The message says getting even though this is a put, so the inner exception shows
				// the real cause.
				throw new CatalogException( string.Format( "Exception getting value from catalog {0} using rule {1}.", m_catalogName, m_ruleName ), res.ExceptionInfo ); 
			}
		}

		void INameAddressSupport.put( string nameAddress, object val )
		{
			put( nameAddress, val, null );
		}

		public string getXml( string options )
		{
			return null;
		}

		public object get( string nameAddress )
		{
			return internalGet( nameAddress, null );
		}

		private object internalGet( string nameAddress, object args )
		{
			INameAddressSupport nameInfo = new FlexiMap();
			nameInfo.put( "catalog", m_catalogName );
			nameInfo.put( "method", "get" );
			nameInfo.put( "key", nameAddress );
			// The single argument or the argument array is passed through as params unchanged.
			nameInfo.put( "params", args );
			nameInfo.put( "extraInfo", null );

			IResults res = ((ISimpleRuleExecutor)Application.currentApp.ruleMgr).execute( m_ruleName, new object[]{ nameInfo } );

			if ( res.ExceptionInfo != null )
			{
				throw new CatalogException( string.Format( "Exception getting value from catalog {0} using rule {1}.", m_catalogName, m_ruleName ), res.ExceptionInfo ); 
			}

			else
				return res.CallResults;
		}
	
		object INameAddressSupport.get( string nameAddress, object oneArg )
		{
			return internalGet( nameAddress, oneArg );
		}

		object INameAddressSupport.get( string nameAddress, params object[] infoArgs )
		{
			return internalGet( nameAddress, infoArgs );
		}

		public string Xml{ get{ return null; } } 
		public bool IsReadOnly{ get{ return false; } }
		/// <summary>
		/// The IDictionary members are placeholders: enumeration gives null, Count is 0 and Remove
		/// and Clear do nothing, so the container cannot be listed or emptied.
		/// </summary>
		public IDictionaryEnumerator GetEnumerator(){ return null; }
		public object this[string nameAddress, object oneArg]
		{
			get { return ((INameAddressSupport)this).get(nameAddress, oneArg); }
			set { ((INameAddressSupport)this).put(nameAddress, value); }
		}

		public object this[ object key ]
		{
			get
			{
				// Indexer keys must be strings; any other key type throws InvalidCastException.
				return get( (string)key );
			}
			set
			{
				put( (string)key, value, null );
			}
		}
		public void Remove( object key ){}
		public bool Contains( object key ){ return false; }
		public void Clear(){}
		public ICollection Values{ get{ return null; } }
		public void Add( object key, object value ){ put( (string)key, value, null ); }
		public ICollection Keys{ get{ return null; } }
		public bool IsFixedSize{ get{ return false; } }
		public bool IsSynchronized{ get{ return false; } }
		public int Count{ get{ return 0; } }
		public void CopyTo( Array array, int index ){}
		public object SyncRoot{ get{ return null; } }

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return null;
		}

		#endregion
	}
}
