/*
 * Exposes a catalog whose reads and writes are performed by a named business rule. Each get or put
 * packs the catalog name, method, key, params and extra info into a FlexiMap and runs the rule
 * through the application's rule manager. Any exception info in the rule's results is turned into
 * a CatalogException. The rule name, and optionally a cache type, come from the regex match given
 * to the constructor. The dictionary indexer and Add go through the same put and get path, while
 * the other dictionary and enumeration members return fixed values without calling the rule.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf.BizRule;
using Swaf.Call;

namespace Swaf.Container
{
	/// <summary>
	/// Summary description for RuleCatalogContainer.
	/// </summary>
	/// 

	public class RuleCatalogContainerNode : IMap, INameAddressSupport, System.Collections.IDictionary, ICatalog
	{
		protected FlexiMap m_map;
		protected bool m_usingSpecifiedClassFactory;
		/// <summary>
		/// Sent as the "catalog" entry of every rule call; it stays null until the property is set.
		/// </summary>
		protected string m_catalogName;
		protected string m_cacheType;
		protected string m_ruleName;

		public string catalogName
		{
			get {return m_catalogName;}
			set {m_catalogName = value;}
		}

		#region implement ICatalog methods
		public XmlElement getCatalogContents(string fullName)
		{
			return null;
		}
		#endregion

		public RuleCatalogContainerNode(Match mr, object[] extraInfo)
		{
			// Group 0 is only the whole match, so the rule name is read from group 1
			// and the cache type, when present, from group 2.
			if (mr.Groups.Count == 2 || mr.Groups.Count == 3)
			{
				m_ruleName = mr.Groups[1].Value;
				m_map = new FlexiMap();
				if (mr.Groups.Count == 3)
					m_cacheType = mr.Groups[2].Value;
			}
		}

		public bool containsField(string nameAddress)
		{	return false;	}

		public bool isGetOnly
		{ get {return false;}	}

		public XmlSerializationSupport SerializationSupport
		{	get {return XmlSerializationSupport.none;}	}

		public void put(string nameAddress, object val, object extraInfo)
		{
			// The rule receives the entries catalog, method, key, params and extraInfo; here
			// method is "put", params is the value being stored, and nothing is returned.
			FlexiMap map = new FlexiMap();
			map.put("catalog", this.m_catalogName);
			map.put("method", "put");
			map.put("key", nameAddress);
			map.put("params", val);
			map.put("extraInfo", extraInfo);
			IResults results = 
				Swaf.Application.currentApp.ruleMgr.execute(this.m_ruleName, map);
			// A failed rule call is reported through ExceptionInfo and rethrown with it as the
			// inner exception.
			if (results.ExceptionInfo != null)
				throw new CatalogException(
					string.Format("Exception getting value from catalog {0} using rule {1}."
					, this.m_catalogName, this.m_ruleName), results.ExceptionInfo);
		}
		
		void INameAddressSupport.put(string nameAddress, object val)
		{this.put(nameAddress, val, null);}

		public string getXml(string options)
		{	return null;	}

		public object get(string nameAddress)
		{
			return internalGet(nameAddress, null) ;
		}

		private object internalGet(string nameAddress, object args )
		{
			// Shared by all get forms: method is "get", and params carries whatever argument was
			// given (null, a single object, or the whole argument array as one object); extraInfo
			// is always null.
			FlexiMap map = new FlexiMap();
			map.put("catalog", this.m_catalogName);
			map.put("method", "get");
			map.put("key", nameAddress);
			map.put("params", args);
			map.put("extraInfo", null);
			IResults results = 
				Swaf.Application.currentApp.ruleMgr.execute(this.m_ruleName, map);
			if (results.ExceptionInfo != null)
				throw new CatalogException(
					string.Format("Exception getting value from catalog {0} using rule {1}."
					, this.m_catalogName, this.m_ruleName), results.ExceptionInfo);
			// The rule's call results become the catalog value.
			return results.CallResults;
		}

		object INameAddressSupport.get(string nameAddress, object oneArg)
		{
			return internalGet(nameAddress, oneArg);
		}

		object INameAddressSupport.get(string nameAddress, params object[] infoArgs)
		{
			return internalGet(nameAddress, infoArgs);
		}

		public string Xml
		{	get{return null; }	}

		public bool IsReadOnly
		{	get {return false;}	}

		public System.Collections.IDictionaryEnumerator GetEnumerator()
		{	return null;	}

		public object this[object key]
		{
			// Keys must be strings, because the casts throw for other types.
			get	{ return get((string) key);}
			set	{ this.put((string) key, value, null);}
		}

		/// <summary>
		/// These collection members neither call the rule nor change state, so Count is 0, Contains
		/// is false and enumeration yields null even when gets succeed.
		/// </summary>
		public void Remove(object key)
		{}

		public bool Contains(object key)
		{ return false; }

		public void Clear()
		{ }

		public System.Collections.ICollection Values
		{ get {return null;}}

		public void Add(object key, object value)
		{
			put((string)key, value, null);
		}

		public System.Collections.ICollection Keys
		{	get {return null;}}

		public bool IsFixedSize
		{	get { return false; }	}

		public bool IsSynchronized
		{	get {return false;}	}

		public int Count
		{get{return 0;}}

		public void CopyTo(System.Array array, int index)
		{ }

		public object SyncRoot
		{ get { return (null) ;}}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{	return null;}
	}
}
