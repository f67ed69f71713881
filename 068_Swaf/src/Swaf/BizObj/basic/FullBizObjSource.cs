/*
 * Keeps a table of business object lists, keyed by name, that is built from XML text, from an
 * XmlElement or from a single supplied list. The XML root element decides the shape. If its name
 * matches a registered object definition, one object is parsed into a new list. Otherwise the
 * element is read as a whole list, stored under "" and also under its own name. getList parses
 * "name:sort:filter" info strings against this table. It creates a missing full list on demand and
 * caches sorted or filtered indexed views under the joined key. getObject searches the list
 * getList returns when that list is keyed.
 */
namespace Swaf.BizObj.basic
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Xml;
    using Swaf.Container;
	
	[Serializable]
    public class FullBizObjSource: IBizObjSource
    {
		/// <summary>
		/// Delegates with a null extraInfo, so populateFromXmlStream picks the createInstance
		/// overloads that take no extra info.
		/// </summary>
		public FullBizObjSource(string info)
			: this (info, null)
		{
		}

        public FullBizObjSource(string info, string extraInfo)
		{
			// The table is created before the empty-info check, so getList, Clear and AddList
			// still work on a source built from null or "".
			this.m_lists = new ThreadSafeHashtable();

			if (info == null || info.Length == 0) 
			{
				return;
			}

			this.populateFromXml(info, extraInfo);
		}

		/// <summary>
		/// Wraps an existing list without parsing any XML; a null name is stored as "", which
		/// matches the listName calcGetListInfo yields for null or empty info.
		/// </summary>
		public FullBizObjSource( IBizObjList list, string name)
		{
			if (name == null) 
			{
				name = "";			// normalize null name to empty string for convenience.
			}

			this.m_lists = new ThreadSafeHashtable();
			this.m_lists[name] = list;
		}

        public FullBizObjSource(XmlElement ele, string catalogName)
        {
			this.m_lists = new ThreadSafeHashtable();
            XmlTextReader xmlIn = null;

            try
            {
                #region decide which construcor for the list to use

                // we need to reconstitute th xml in the iobjs to avoid
                // losing the namespaces

                XmlNameTable nt = new NameTable();
                // Giving the reader its own name table and namespace manager lets the element be
                // parsed standalone as an element fragment.
                XmlNamespaceManager nsm = new XmlNamespaceManager(nt);
                XmlParserContext xpc = new XmlParserContext(
                    nt, nsm, null, XmlSpace.None);

                xmlIn = new XmlTextReader(ele.OuterXml,
                    XmlNodeType.Element, xpc);

                // This path always supplies BaseBizObj.DefaultFieldDecoInfo as the extra info, so
                // the extraInfo overloads of createInstance are used.
                this.populateFromXmlStream(xmlIn, BaseBizObj.DefaultFieldDecoInfo);

                #endregion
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
		
        protected void populateFromXmlStream(XmlTextReader xmlIn, string extraInfo)
        {
			string name = "";
			// If the reader does not land on an element, nothing is added and the table stays
			// empty.
			if (xmlIn.MoveToContent() == XmlNodeType.Element)
			{
				name = xmlIn.Name;
				Swaf.Configuration.IBizObjDefinition def = Application.globalApp.bizObjMgr.checkForDefinition(name);
				// A root whose name is a known object type holds one object, so a one-item list is
				// built around it.
				if (def != null)	// Need to create a single object.
				{
					FullBizObjList list = (FullBizObjList) FullBizObjList.createInstance("",def);
					IBizObj bo;
					if (extraInfo == null)
					{
						bo = FullBizObj.createInstance("",def,xmlIn);
					}
					else
					{
						bo = FullBizObj.createInstance("",def,xmlIn,extraInfo);
					}
					list.Add(bo);
					// Stored under "" so getList with null or empty info returns this list.
					this.m_lists[""] = list;
				}
				else 
				{
					FullBizObjList newList;
					if (extraInfo == null)
					{
						newList = (FullBizObjList) FullBizObjList.createInstance(null, this, xmlIn);
					}
					else
					{
						newList = (FullBizObjList) FullBizObjList.createInstance(null, this, xmlIn, extraInfo);
					}
					// A parsed list is always reachable under ""; a non-null list name adds a
					// second key that refers to the same list.
					this.m_lists[""] = newList;
					if (newList.Name != null)	// add name mapping.
					{
						this.m_lists[newList.Name] = newList;
					}
				}
			}
        }

		protected void populateFromXml(string xml, string extraInfo)
        {
			StringReader sr = new StringReader(xml);

			XmlTextReader xmlIn = new XmlTextReader(sr);
            try
            {
                this.populateFromXmlStream(xmlIn, extraInfo);
            }
            finally
            {
                xmlIn.Close();
				sr.Close();
            }
        }

        #region IBizObjSource interface implementation

        public IBizObjList getList(string objType, string info)
		{
			string listName, sortInfo, filterInfo;

			// For example, info "orders:date:open" gives listName "orders", sortInfo "date",
			// filterInfo "open" and key "ordersdateopen".
			calcGetListInfo(info, out listName, out sortInfo, out filterInfo);
			string key = listName + sortInfo + filterInfo;

            IBizObjList list = null;
            if (!this.m_lists.Contains(key))  // if no entry for the full key, see if base list
            {   
                // Without sort or filter the key equals listName. A missing plain name therefore
                // creates an empty full list from the objType definition and caches it under that
                // name.
                if (!this.m_lists.Contains(listName) && sortInfo.Length==0 && filterInfo.Length==0)  // if full catalogs, create the list on the fly
                {
                    list = FullBizObjList.createInstance(
                        listName,
                        (Swaf.Application.currentApp.bizObjMgr.getDefinition(objType)) 
                        ,(IBizObjSource)this);                    
                    this.m_lists[listName] = list;
                }
                else if (this.m_lists.Contains(listName) && (sortInfo.Length != 0 || filterInfo.Length != 0)) // create, cache and return the list
                {
                    IBizObjList baseList = (IBizObjList)this.m_lists[listName];
                    list = new IndexedFullBizObjList(
                        baseList, sortInfo, filterInfo, false);			// ensure all contents have been scanned.
					this.m_lists[key] = list;
                }
            }
            else // found so retrieve and return from cache if available
            {			
                list = (IBizObjList)this.m_lists[key];
            }

			return list;
        }
 
        /// <summary>
        /// Returns null whenever getList finds or builds no list, for example when sort info names
        /// a base list that is not cached.
        /// </summary>
        public IBizObjCursor getCursor(string objType, string info)
        {
            IBizObjList list = this.getList(objType, info);
            if (list != null)
            {
                return list.createCursor();
            }
            else
            {
                return null;
            }

        }
        
        /// <summary>
        /// Ignores info and the cached lists; it returns a new instance built from objType's
        /// definition.
        /// </summary>
        public IBizObj getObject(string objType, string info)
        {
            IBizObj obj; 
			obj = FullBizObj.createInstance(
                            Swaf.Application.currentApp.bizObjMgr.getDefinition(objType));

            return obj;
        }

        public IBizObj getObject(string objType, string fieldList, object searchValue)
        {
			return this.getObject(objType,fieldList, searchValue, false);
        }

		public IBizObj getObject(string objType,string fieldList, object searchValue, bool findNearestMatch)
		{
            // fieldList doubles as getList info, so it is read as name[:sort[:filter]].
            IBizObjList list = this.getList(objType, fieldList);
            IComparable searchDatum = null;
			// Any comma wraps searchValue alone in a CompositeComparable. A value that is not
			// IComparable is compared by its ToString text, and a null value leads to a null
			// result.
			if (fieldList.Split(',').Length > 1 ) // ambiguous - could be a single field with commas, ie table.field
			{
				CompositeComparable cc = new CompositeComparable (false, true);
				cc.Add(searchValue);
				searchDatum = cc;
			}
			else if (searchValue is IComparable)
			{
				searchDatum = (IComparable)searchValue;
			}
			else if (searchValue != null) 
			{
				searchDatum = searchValue.ToString();
			}
			// Only keyed lists can be searched; any other list type returns null.
			if (list is IKeyedBizObjList && searchDatum != null)
			{
				IKeyedBizObjList keyedList = (IKeyedBizObjList) list;
				return keyedList.find(searchDatum,findNearestMatch);
			}
			else
			{
				return null;
			}
		}
		
		public void Clear() 
		{
			this.m_lists.Clear();
		}

		public void RemoveList(string name) 
		{
			// A null or unknown name is ignored instead of raising an error.
			if (name != null && this.m_lists.Contains(name))
			{
				this.m_lists.Remove(name);
			}
		}

		public void AddList(IBizObjList newList)
		{
			// Replaces any entry already stored under newList.Name.
			this.m_lists[newList.Name] = newList;
		}

		#endregion

		/// <summary>
		/// Splits on ':' into list name, sort and filter. For example, "orders:date" gives
		/// "orders", "date", "". Segments after the third are ignored, and null or empty info gives
		/// three empty strings.
		/// </summary>
		protected void calcGetListInfo(string info, out string listName, out string sortInfo, out string filterInfo)
		{	
			listName = "";
			sortInfo = "";
			filterInfo = "";
            if (info == null)
            {
                return;
            }
            if ( info.Length == 0)
            {
                return;
            }

			string[] varies;
			varies =
			info.Split (':');	// list sort filter
			listName = varies[0];
			if (varies.Length >= 2)
			{
				sortInfo = varies[1];
			}
			if (varies.Length >= 3)
			{
				filterInfo = varies[2];
			}
		}

		/// <summary>
		/// Maps list names, and name+sort+filter keys for indexed views, to IBizObjList instances.
		/// </summary>
		protected IDictionary m_lists;
	}
}
