/*
 * Keeps named business-object lists in a thread-safe hashtable and serves lists, cursors and
 * single objects from it. Construction either wraps a given list under a name or parses XML. In
 * the XML case, the root element is read as one object of a known definition or as a list. getList
 * parses an info string of the form name:sort:filter. It creates a missing base list on first
 * request and caches sorted or filtered views of an existing base list under the joined key.
 * Cursors and keyed lookups all go through getList, so they share the same cached lists.
 */
using System;
using System.Xml;
using System.IO;
using Swaf.Container;

namespace Swaf.BizObj.basic
{
	/// <summary>
	/// This is the default implementation of the IBizObjSource
	/// interface.  It holds named lists of business objects in memory
	/// and creates sorted and filtered views of them on demand.
	/// </summary>
	/// 
	[Serializable]
	public class FullBizObjSource : IBizObjSource
	{
		#region Instance Data
		//Thread safe hashtable so that lists created on demand can be shared safely.
		protected System.Collections.IDictionary m_lists;
		#endregion

		#region Constructor/Initialization
		public FullBizObjSource(string info) : this(info, null)
		{
		}

		/// <summary>
		/// A null or empty string leaves the source with no lists.
		/// </summary>
		public FullBizObjSource(string info, string extraInfo)
		{
			m_lists = new ThreadSafeHashtable ();

			if (info != null  &&  info.Length > 0)
				populateFromXml(info, extraInfo);
		}

		public FullBizObjSource(IBizObjList list, string name)
		{
			// A null name maps to the empty key, which getList also uses for a null or empty info
			// string.
			if (name == null)
				name = "";

			m_lists = new ThreadSafeHashtable ();
			m_lists[name] = list;
		}

		public FullBizObjSource(XmlElement ele, string catalogName)
		{
			m_lists = new ThreadSafeHashtable ();

			System.Xml.XmlTextReader xmlIn = null;

			try
			{
				System.Xml.XmlNameTable nameTable = new System.Xml.NameTable();
				System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(nameTable);
				System.Xml.XmlParserContext context = new System.Xml.XmlParserContext(nameTable, nsMgr, null, System.Xml.XmlSpace.None);

				// Parses the element's outer XML as an element fragment with a fresh name table,
				// and always applies the default field decoration info.
				xmlIn = new XmlTextReader(ele.OuterXml, XmlNodeType.Element, context);

				populateFromXmlStream(xmlIn, BaseBizObj.DefaultFieldDecoInfo);
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				xmlIn.Close();
			}
		}
		#endregion
	
		protected void populateFromXmlStream(XmlTextReader xmlIn, string extraInfo)
		{
			string objType = "";

			// If the first content node is not an element, nothing is stored.
			if (xmlIn.MoveToContent() == XmlNodeType.Element)
			{
				objType = xmlIn.Name;
				// A root name that has a definition, e.g. <Customer>, is read as one object and
				// wrapped in a one-element list under the empty key.
				IBizObjDefinition defn = Application.globalApp.bizObjMgr.checkForDefinition (objType);
				if (defn != null)
				{
					FullBizObjList aList = (FullBizObjList) FullBizObjList.createInstance ("", defn);
					IBizObj anObj = extraInfo == null ? FullBizObj.createInstance ("", defn, xmlIn) : FullBizObj.createInstance ("", defn, xmlIn, extraInfo);
					aList.Add (anObj);
					m_lists[""] = aList;
				}
				else
				{
					// Otherwise the root is read as a list bound to this source, stored under the
					// empty key and also under its own name when it has one.
					FullBizObjList aList = extraInfo == null ? (FullBizObjList) FullBizObjList.createInstance (null, this, xmlIn) : (FullBizObjList) FullBizObjList.createInstance (null, this, xmlIn, extraInfo);
					m_lists[""] = aList;

					if (aList.Name != null)
						m_lists[aList.Name] = aList;
				}
			}
		}

		protected void populateFromXml(String xml, string extraInfo)
		{
			StringReader strIn = null;
			XmlTextReader xmlIn = null;

			try
			{
				strIn = new StringReader(xml);
				xmlIn = new XmlTextReader (strIn);
				// With no resolver the reader fetches no external DTDs or entities named in the
				// text.
				xmlIn.XmlResolver = null;
				populateFromXmlStream(xmlIn, extraInfo);
			}
			finally
			{
				xmlIn.Close();
				strIn.Close();
			}
		}

		#region Public Properties
		protected internal System.Collections.IDictionary Lists
		{
			get
			{
				return m_lists;
			}
		}
		#endregion

		#region Implementation Of IBizObjSource Interface
		public Swaf.BizObj.IBizObjList getList(string objType, string info)
		{
			string listName;
			string sortInfo;
			string filterInfo;
			
			calcGetListInfo(info, out listName, out sortInfo, out filterInfo);
			//construct a key to check whether or not it exists in the hashmap already
			//sorted lists have a unique name key added from the List level itself.
			string listKey = listName + sortInfo + filterInfo;
			IBizObjList list = null;
			if (!m_lists.Contains(listKey))
			{
				// Example cases: "orders" with no stored "orders" creates an empty list of
				// objType's definition under "orders". "orders:date" with "orders" present builds
				// an IndexedFullBizObjList view keyed "ordersdate". A sort or filter on an absent
				// base list matches neither branch, so null is returned.
				if (!m_lists.Contains(listName) && sortInfo==string.Empty && filterInfo == string.Empty)
				{
					list = (FullBizObjList) FullBizObjList.createInstance (listName, Application.currentApp.bizObjMgr.getDefinition (objType), this);									
                    //a list not yet in the central list collection is added dynamically
                    m_lists[listName] = list;
				}
                //sorted and/or filtered view of an existing list
                else if (m_lists.Contains(listName) && (sortInfo != string.Empty || filterInfo != string.Empty))
                {
                    IBizObjList lstParent = (IBizObjList)m_lists[listName];
                    list = new IndexedFullBizObjList (lstParent, sortInfo, filterInfo, false);
                    m_lists[listKey] = list;
                }
			}
			else
				list = (IBizObjList) m_lists[listKey];
			// A list read from an empty element has no type to take from its children: give it the asked type.
			if (list != null && list.objectType == null && list.numElements == 0 && objType != null)
				m_lists[listKey] = list = FullBizObjList.createInstance (listName, Application.currentApp.bizObjMgr.getDefinition (objType), this);
            
			return list;
		}

		public IBizObjCursor getCursor(string objType, string info)
		{
			IBizObjList list = getList (objType, info);

			if (list != null)
				return (IBizObjCursor) list.createCursor();

			return null;
		}

		/// <summary>
		/// Ignores info and returns a new object built from the objType definition.
		/// </summary>
		public IBizObj getObject(string objType, string info)
		{
			return (IBizObj) FullBizObj.createInstance (Application.currentApp.bizObjMgr.getDefinition (objType));
		}

		public IBizObj getObject(string objType, string fieldList, object searchValue)
		{
			return getObject(objType, fieldList, searchValue, false);
		}

		/// <summary>
		/// fieldList doubles as getList's info string, e.g. ":id" asks for a view of the default
		/// list sorted on id.
		/// </summary>
		public IBizObj getObject(string objType, string fieldList, object searchValue, bool findNearestMatch)
		{
			IBizObjList list = getList (objType, fieldList);
			System.IComparable comparablesToSearchFor = null;

			// Any comma marks a multi-field key, searched with a CompositeComparable holding
			// searchValue. In the single-field case a non-comparable value is searched by its
			// ToString, and a null value makes the method return null.
			if (fieldList.Split(',').Length > 1)
			{
				CompositeComparable cc = new CompositeComparable(false, true);

				cc.Add(searchValue);
				comparablesToSearchFor = cc;
			}
			else
			{
				if (searchValue is System.IComparable)
					comparablesToSearchFor = (System.IComparable) searchValue;
				else if (searchValue != null)
					comparablesToSearchFor = (System.IComparable) searchValue.ToString();
			}

			if (list is IKeyedBizObjList  &&  comparablesToSearchFor != null)
			{
				IKeyedBizObjList keyedList = (IKeyedBizObjList) list;

				return keyedList.find(comparablesToSearchFor, findNearestMatch);
			}
			else
				return null;
		}
		#endregion

		#region IBizObjSource Additional Methods
		public void Clear()
		{
			m_lists.Clear ();
		}

		public void RemoveList(string name)
		{
			//avoids a key does not exist error
			if (name != null && m_lists.Contains(name))
				m_lists.Remove (name);
		}

		public void AddList(IBizObjList newList)
		{
			m_lists[newList.Name] = newList;
		}
		#endregion

		/// <summary>
		/// Missing parts stay empty and parts after the third are ignored, e.g. "a:b:c:d" gives a,
		/// b, c.
		/// </summary>
		protected void calcGetListInfo(string info, out string listName, 
			out string sortInfo, out string filterInfo)
		{
			listName = "";
			sortInfo = "";
			filterInfo = "";

			if(info == null || info.Length == 0)
				return;

			string[] tokens = info.Split(':');

			listName = tokens[0];

			if (tokens.Length >= 2)
				sortInfo = tokens[1];

			if (tokens.Length >= 3)
				filterInfo = tokens[2];
		}
	}
}
