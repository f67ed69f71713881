/*
 * Keeps business objects of one definition in an ArrayList and exposes them as a business object
 * list. Lists can be built empty, from an XML element or reader, from a regular expression Match
 * whose first group names the type, or by deserialization. The static createInstance methods use
 * FullBizObj.EarlyBindFactory when one is set, asking it for a class whose nickname is the type
 * name plus "List", and otherwise build a FullBizObjList. A data source is created on first use
 * when none was given; searches are passed to it with criteria made from the list name and field
 * list. Insertions and removals that change membership lock on the object list.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

using Swaf.BizRule;
using Swaf.Config;
using Swaf.Container;
using Swaf.DataAccess;

namespace Swaf.BizObj.basic
{
    [Serializable]
    public class FullBizObjList : BaseBizObjList, ISerializable
	{
        #region Implementation
        /// <summary>
        /// Holds the list's elements; the copy constructor and one createInstance overload replace
        /// this reference wholesale.
        /// </summary>
        protected System.Collections.IList m_objs = new ArrayList();
        #endregion

        public FullBizObjList(string listName, IBizObjDefinition bizObjType)
            :base(listName, bizObjType)
		{
		}
		/// <summary>
		/// The list name and object type are read from the element itself, with the type taken from
		/// its "type" attribute or its first child element.
		/// </summary>
		public FullBizObjList(XmlElement ele, string catalogName) 
		{
			m_listName = "";
			XmlTextReader r = null;
			try 
			{
				NameTable nt = new NameTable();
				XmlNamespaceManager nsm = new XmlNamespaceManager(nt);
				XmlParserContext pc = new XmlParserContext(nt, nsm, null, System.Xml.XmlSpace.None);
				// The element is re-read through its OuterXml text so createFromStream can work on
				// a reader positioned at the list element.
				r = new XmlTextReader(ele.OuterXml, XmlNodeType.Element, pc);
				string rootName = ""; 
				if (r.MoveToContent() == XmlNodeType.Element)
				{
					rootName = r.Name;
					m_listName = rootName;
					createFromStream(null, r, BaseBizObj.DefaultFieldDecoInfo);
				}
			}
			catch(Exception e) 
			{
				throw e;
			}
			finally
			{
				r.Close();
			}
		}
		public FullBizObjList(string listName, IBizObjDefinition objType, IBizObjSource source) 
			:base(listName, objType)
		{
			m_source = source;
		}
		public FullBizObjList(Match m, object[] extraInfo)
		{
            BizObjManager mgr = (BizObjManager)Swaf.Application.currentApp.bizObjMgr;
			// The first capture group of the Match is taken as the business object type name; no
			// elements are loaded.
			m_bizObjType = mgr.getBizObjDefinition(m.Groups[1].Value);
		}
		public FullBizObjList(IBizObjDefinition objType, IBizObjSource source, XmlTextReader xml) 
			:this(objType, source, xml, BaseBizObj.DefaultFieldDecoInfo) { }

        public FullBizObjList(IBizObjDefinition objType, IBizObjSource source, XmlTextReader xml, string decoInfo) 
            :base(source)
		{
			createFromStream(objType, xml, decoInfo);
		}

		public static IBizObjList createInstance(string listName, IBizObjDefinition objType) 
		{
			IBizObjList retObj = null;
			if (FullBizObj.EarlyBindFactory != null) 
			{
				IClassFactory ef = FullBizObj.EarlyBindFactory;
				// A type named "Customer" is requested from the factory as "CustomerList", with
				// the list name and definition as constructor arguments.
				string objName = objType.Name + "List";
				object[] args = new object[] { listName, objType };
				retObj = (IBizObjList) ef.createFromNickName(objName, args);
			} 
            else 
                retObj = new FullBizObjList(listName, objType);
            return retObj;
        }
		public static IBizObjList createInstance(string listName, IBizObjDefinition objType, IBizObjSource source) 
		{
			IBizObjList retObj = null;
			if (FullBizObj.EarlyBindFactory != null) 
			{
				IClassFactory ef = FullBizObj.EarlyBindFactory;
				string objName = objType.Name + "List";
				object[] args = new object[] { listName, objType, source };
				retObj = (IBizObjList) ef.createFromNickName(objName, args);
			} 
            else 
                retObj = new FullBizObjList(listName, objType, source);
            return retObj;
        }
		public static IBizObjList createInstance(Match m, object[] extraInfo)
        {
			IBizObjList retObj = null;
			if (FullBizObj.EarlyBindFactory != null) 
			{
				IClassFactory ef = FullBizObj.EarlyBindFactory;
				string objName = m.Groups[1].Value + "List";
				object[] args = new object[] { m, extraInfo };
				retObj = (IBizObjList) ef.createFromNickName(objName, args);
			} 
            else 
			    retObj = new FullBizObjList(m, extraInfo);
		    return retObj;
		}

        public static IBizObjList createInstance(IBizObjDefinition objType, IBizObjSource source, XmlTextReader xml) 
		{
            return createInstance(objType, source, xml, BaseBizObj.DefaultFieldDecoInfo);
        }

		public static IBizObjList createInstance(IBizObjDefinition objType, IBizObjSource source, XmlTextReader xml, string extraInfo) 
		{
			IBizObjList retObj = null;
			if (FullBizObj.EarlyBindFactory != null) 
			{
				// The XML is parsed into a plain list first, then the factory-built list is given
				// that list's parsed objects, so the typed list needs no XML constructor of its
				// own.
				FullBizObjList lst = new FullBizObjList(objType, source, xml, extraInfo);
				IClassFactory ef = FullBizObj.EarlyBindFactory;
				string objName = lst.objectType.Name + "List";
				object[] args = new object[] { lst.Name, lst.objectType };
				FullBizObjList theObj = (FullBizObjList) ef.createFromNickName(objName, args);
				// The objects list is shared, not copied, between the temporary list and the
				// returned one.
				theObj.m_objs = lst.m_objs;
				retObj = theObj;
			} 
            else 
                retObj = new FullBizObjList(objType, source, xml, extraInfo);
            return retObj;
        }

		/// <summary>
		/// Expects the reader on the list's start element; if it is on any other node type, nothing
		/// is read and the list stays empty.
		/// </summary>
		protected void createFromStream(IBizObjDefinition objType, XmlTextReader xml, string decoInfo) 
		{
            BizObjManager mgr = (BizObjManager) Swaf.Application.currentApp.bizObjMgr;
			m_bizObjType = objType;
			if (xml.NodeType == System.Xml.XmlNodeType.Element) 
			{
				m_listName = xml.Name;
				// Registers this list with its data source, creating a FullBizObjSource first if
				// none was given.
				Source.AddList(this);
				string typeInfo = xml.GetAttribute("type");
				if (typeInfo != null && m_bizObjType == null)
					m_bizObjType = mgr.getBizObjDefinition(typeInfo);
				bool skipped = false;
				// Skip already moves the reader to the next node, so the skipped flag stops Read
				// from being called again and passing over a sibling.
				while(skipped || xml.Read()) 
				{
					skipped = false;
					switch (xml.NodeType)
					{
						case XmlNodeType.Element: 
							try 
							{
								if (m_bizObjType == null)
									m_bizObjType = mgr.getBizObjDefinition(xml.Name);
                                m_objs.Add(createBizObj("",xml, decoInfo));
							}
							catch (BadBizObjTypeException) 
							{
								// A child whose type cannot be resolved is dropped with its whole
								// subtree, and loading continues with the next child.
								xml.Skip();
								skipped = true;
							}
							break;
						case XmlNodeType.EndElement:
							// Loading stops at the first end tag the loop reaches, which ends the
							// list's own element.
							return;
					}
				}
			}
		}

		public override int Add(object obj) 
		{
			// Objects not of the list's type, or not business objects at all, are rejected with -1
			// instead of an exception.
			if (obj is IBizObj && ((IBizObj) obj).isKindOf(m_bizObjType.Name))
				return m_objs.Add(obj);
			return -1;
		}

        protected virtual IBizObj createBizObj()
        {
            return FullBizObj.createInstance(m_bizObjType);
        }
        protected virtual IBizObj createBizObj(string parentFieldName, XmlTextReader xml, string decoInfo)
        {
            return FullBizObj.createInstance(parentFieldName,m_bizObjType, xml, decoInfo);
        }
		public override IBizObj this[int index] 
		{
			get 
			{
				// Reads outside 0 to numElements - 1 throw; the setter relies on the ArrayList's
				// own range check.
				if (index < 0 || index >= numElements)
					throw new Exception("Out of range");
				return (IBizObj) m_objs[index];
			}
			set
			{
				m_objs[index] = value;
			}
		}
		public override IBizObj insertNew() 
		{ 
			IBizObj retObj = createBizObj();
            lock(m_objs) 
			{
				m_objs.Add(retObj);
			}
			return retObj;
		}

		public override int numElements 
		{
			get { return m_objs.Count; }
		}
        public override IBizObj insertNewMakeCopy(IBizObj obj)
        {
            // The list stores and returns a clone, so later changes to obj do not reach the list.
            IBizObj retObj = (IBizObj) obj.Clone();
            lock(m_objs) 
			{
				m_objs.Add(retObj);
			}
			return retObj;
		}
        public override void Insert(int index, object value)
		{
			if (value is IBizObj)
				m_objs.Insert(index, value);
		}

        public override IBizObjDefinition objectType
        {
            get
            {
                return m_bizObjType;
            }
        }
        
        public override IBizObjSource Source
        {
            get
            {
                if (m_source == null) 
                    m_source = new FullBizObjSource(this, "");
                return m_source;
            }
        }
	
        public override void removeAt(int index)
        {
            lock(m_objs) 
            {
                if (index < 0 || index >= numElements)
                    throw new Exception("Out of range");
                m_objs.RemoveAt(index);
            }
        }

		public override void Remove(object value)
		{
			lock(m_objs) 
			{
				m_objs.Remove(value);
			}
		}
		public override int IndexOf(object value)
		{
			return m_objs.IndexOf(value);
		}

		public override void refresh() {}

        public override IBizObjCursor createCursor()
        {
            return new FullBizObjCursor(this);
        }

        public override IBizObj search(string fieldList, object matchValue)
        {
            return search(fieldList, matchValue, false);
        }

        public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
        {
            System.Text.StringBuilder searchCriteria = new System.Text.StringBuilder(50);
            // For a list named "orders" searched on "id", the criteria string becomes "orders:id"
            // and is sent to the source with the type name.
            searchCriteria.Append(m_listName).Append(":").Append(fieldList); 
            return Source.getObject(objectType.Name, searchCriteria.ToString(), matchValue,findNearestMatch);
        }

        public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }
        public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            
            bool isMyWriter = false;
            StringWriter sw = null;

            if (xmlOut == null)
            {
                sw = new StringWriter();
                xmlOut = new XmlTextWriter(sw);
                // Indented output applies only when the writer is created here; a caller's writer
                // keeps its own formatting.
                xmlOut.Formatting = Formatting.Indented;
                isMyWriter = true;
            }


			if (name != "")
				xmlOut.WriteStartElement(name);
        
            if (getSysVals)
                xmlOut.WriteAttributeString("type", m_bizObjType.Name);

			if (m_objs.Count > 0 || !setOnly)
			{
				for(int i = 0; i < m_objs.Count; ++i)
				{
					IBizObj obj = (IBizObj) m_objs[i]; 
					obj.getXml((string)null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
				}
			}
			
            if (name != "")
				xmlOut.WriteEndElement();
			
            if (isMyWriter)
            {
                xmlOut.Close();
                sw.Close();
                return sw.ToString();
            }

            return null;
        }

        #region IList Members

		protected FullBizObjList(FullBizObjList l) 
		{
			ArrayList tmpObjs = new ArrayList();
			// A new ArrayList holding the same object references, so the clone and the original
			// share elements but not membership; the name and source are not carried over.
			tmpObjs.AddRange(l.m_objs);
			m_objs = tmpObjs;
			m_bizObjType = l.m_bizObjType;
		}

		public override void  Clear()
		{
			if (m_objs != null)
				m_objs.Clear();
		}

		public override object Clone()
		{
			return new FullBizObjList(this);
		}

        #endregion

        #region ISerializable Members

        public FullBizObjList(SerializationInfo info, StreamingContext context)
        {
            // The definition is looked up by the name stored under "n" in GetObjectData, so the
            // type must be known to the global application when deserializing.
            m_bizObjType = Swaf.Application.globalApp.bizObjMgr.getDefinition(info.GetString("n"));
            m_listName = info.GetString("ln");
            m_objs = (IList) info.GetValue("v", typeof(ArrayList));

        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These keys must match those read by the serialization constructor.
            info.AddValue("n",m_bizObjType.Name);
            info.AddValue("ln",m_listName);
            info.AddValue("v",m_objs);
        }

        #endregion
    }
}
