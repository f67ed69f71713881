/*
 * Presents XML elements as a list of business objects. ListState selects the nodes from a base
 * element with an XPath expression, or "~" for all children; it either holds that element directly
 * or looks it up by name from an IXmlNodeParent. XmlBusinessObjectList reads the count and items
 * from that selection and wraps each element in a new XmlBusinessObject when it is indexed. It
 * writes every element out through one reused XmlBusinessObject in getXml and appends new elements
 * in insertNew. After the XML changes, refresh on the list or the state reselects the nodes.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;

using Swaf;

using System.Collections.Generic;

namespace Swaf.BizObj.xml
{
    /// <summary>
    /// BizObj Xml bag represenation for a business object of XmlBusinessObjectList type
    /// </summary>
    /// <remarks>Suffer from implementation infection here
    /// </remarks>
    [Serializable()] public class XmlBusinessObjectList : BaseBizObjList, IXmlNodeParent
    {
        /// <summary>
        /// Owns the node selection. numElements tolerates a null state, while getXml and insertNew
        /// dereference it directly.
        /// </summary>
        private ListState m_state;
        /// <summary>
        /// Starts at 0, so currentXmlElement gives the first selected element, or null when the
        /// selection is empty.
        /// </summary>
        private int m_listPos;
        private XmlDependentBizObj m_bizobj;

        public XmlBusinessObjectList(IBizObjDefinition objType, ListState state)
            : this(objType, state, null)
        {
        }

        public XmlBusinessObjectList(IBizObjDefinition objType, ListState state, IBizObjSource source)
            : base(source)
        {
            m_listPos = 0;
            m_state = state;
            // The dependent object receives this list as its IXmlNodeParent and supplies the
            // definition reported by objectType.
            m_bizobj = new XmlDependentBizObj(objType, this);
        }

        public override IBizObjDefinition objectType
        { 
            get
            {
                return m_bizobj.type;
            }
        }

        public override int numElements
        {
            get
            {
                return m_state != null && m_state.list != null ? m_state.list.Count : 0;
            }
        }

        public override IBizObj search(String fieldList, Object matchValue)
        {
            return this.search(fieldList, matchValue, false);
        }

        public override IBizObj search(String fieldList, Object matchValue, bool findNearestMatch)
        {
            return null;
        }

        public XmlElement getChildElement(String name, bool createIfNeeded)
        {
            // Both arguments are ignored; the answer is always the current list element, which may
            // be null.
            return this.currentXmlElement;
        }

        protected XmlElement currentXmlElement
        {
            get
            {
                int l = this.numElements;

                if (l > 0 && m_listPos >= 0 && m_listPos < l)
                {
                    return (XmlElement)m_state.list[m_listPos];
                }

                return null;
            }
        }

        public override String Xml
        {
            get
            {
                return this.getXml("public");
            }
        }

        public override String getXml(String name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return this.getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly,  dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }

        public override String getXml(String name, String decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            // When the caller passes no writer, a private StringWriter collects the output and the
            // XML text is returned. With a caller's writer, the output goes there and null is
            // returned.
            StringWriter writer = null;
            bool needToCreateOut = false;


            if (xmlOut == null)
            {
                writer = new StringWriter(new StringBuilder(100000));
                xmlOut = new XmlTextWriter(writer);
                needToCreateOut = true;
            }

            // The whole list is wrapped in one element named by the name argument; Xml passes
            // "public".
            xmlOut.WriteStartElement (name);
            XmlNodeList nodeList = m_state.list;
        
        
            if (nodeList != null && nodeList.Count > 0)
            {
                // One XmlBusinessObject is re-pointed at each element with setElement rather than
                // creating one per item, and items are written with a null name. Every selected
                // node must be an XmlElement, or the cast throws.
                XmlBusinessObject obj = new XmlBusinessObject(m_bizobj.objType, null);
                int l = nodeList.Count;
            
                for (int i = 0; i < l; i++)
                {
                    obj.setElement((XmlElement) nodeList[i]);
                    obj.getXml(null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
                }
            }

            xmlOut.WriteEndElement();

            if (needToCreateOut)
            {
                // Closing the writers flushes the buffered XML before the text is read.
                xmlOut.Close();
                writer.Close();
                return writer.ToString();
            }

            return null;
        }

        public override IBizObj insertNew()
        {
            IBizObj retBizObj = null;
            XmlElement newEl = null;
            int l = this.numElements;
            // objNodeName derives the element name from the last XPath step. For wildcard or
            // relative paths it gives an empty string, and the definition's Name is used instead.
            string objName = m_state.objNodeName();

            if (objName == null ||  objName.Length == 0)
            {
                objName = m_bizobj.type.Name;
            }

            if (l > 0)
            {
                // With existing items, the new element is appended to the last item's parent, at
                // the end of that parent's children.
                XmlElement lastEl =  (XmlElement) m_state.list [l-1];
                newEl = (XmlElement) lastEl.ParentNode.AppendChild(lastEl.OwnerDocument.CreateElement(objName));
            }
            else if (m_state.InsertIntoBase)
            {
                // With no items, getForceBaseEl asks the parent to create the base element if
                // needed, so that BaseEl, which only looks it up, finds it. anEl supplies the
                // owning document.
                XmlElement anEl = m_state.getForceBaseEl();
                newEl = (XmlElement) m_state.BaseEl.AppendChild(anEl.OwnerDocument.CreateElement(objName));
            }
        
            // When the list is empty and InsertIntoBase is false, no element is created and null
            // is returned.
            if (newEl != null)
            {
                retBizObj = new XmlBusinessObject(m_bizobj.objType, newEl);
            }

            if (retBizObj != null)
            {
                retBizObj.isNew = true;
            }
            return retBizObj;
        }

        public override IBizObj insertNewMakeCopy(IBizObj obj)
        {
            return insertNew();
        }

        public override void refresh()
        {
            m_state.refresh();
        }

        public override String ToString()
        {
            return this.Xml;
        }

        protected IBizObj getElementAtIndex(int pos)
        {
            if (pos >= 0 && pos < this.numElements)
            {
                // Each call wraps the element in a fresh XmlBusinessObject; an index outside
                // 0..numElements-1 gives null.
                return new XmlBusinessObject(this.objectType, (XmlElement)m_state.list[pos]);
            }

            return null;
        }

        #region ICloneable Members

        public override object Clone()
        {
            return null;
        }

        #endregion

        #region IEnumerable Members

        public override IBizObjCursor createCursor()
        {
            return new XmlBizObjCursor(this);
        }

        #endregion

        #region IList Members

        public override void removeAt(int index)
        {
        }

        public override IBizObj this[int index]
        {
            get
            {
                // Works like getElementAtIndex: a new wrapper per call, and null when out of
                // range, e.g. index 3 of a 3-item list.
                if (index >= 0 && index < this.numElements)
                {
                    return new XmlBusinessObject(this.objectType, (XmlElement)m_state.list[index]);
                }

                return null;
            }
            set
            {
            }
        }

        #endregion

        #region ICollection Members

        public override void Clear()
        {
        }

        #endregion
    }

    [ Serializable() ] public class ListState 
    {
        private String m_xpath;
        private XmlNodeList m_nodeList;
        private bool m_insertIntoBase;
        private XmlElement m_baseEl;
        private String m_name;
        private IXmlNodeParent m_parent;           
        private int m_cursorPos;
        private IEnumerator m_cursor;

        /// <summary>
        ///  Delayed initialization.  Base Element is fetched from the parent using the name provided as need.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parent"></param>
        /// <param name="xpath"></param>
        public ListState (String name, IXmlNodeParent parent, String xpath)
            : this ( (XmlElement) null, xpath, true)
        {
            m_name = name;
            m_parent = parent;
            // Second refresh: the one in the chained constructor ran before m_name and m_parent
            // were set, so BaseEl was null and nothing was selected.
            this.refresh();
        }

        public ListState (XmlElement baseEl, String xpath)
            : this(baseEl, xpath, false)
        {
        }

        /// <summary>
        /// Attaches the list state information to the specified element and selects all nodes that match the xpath supplied.
        /// </summary>
        /// <param name="baseEl"></param>
        /// <param name="xpath"></param>
        /// <param name="insertIntoBase"></param>
        public ListState (XmlElement baseEl, String xpath, bool insertIntoBase)
        {
            m_baseEl = baseEl;
            m_xpath = xpath;
            // insertIntoBase decides whether insertNew may add the first element under the base
            // element when the selection is empty.
            m_insertIntoBase = insertIntoBase;

            this.refresh();
        }

        public virtual void refresh()
        {
            // If the base element cannot be resolved, the previous node list, possibly null, is
            // kept.
            if (BaseEl != null)
            {
                //----------------------------------------------------------------------
                // here we support a bit of extra xpath syntax. note this '~' means
                // select only children.  not fully supported but useful.

                if (m_xpath == "~")
                {
                    // "~" selects every child node, including text and comment nodes, not only
                    // elements.
                    m_nodeList = BaseEl.ChildNodes;
                }
                else
                {
                    m_nodeList = BaseEl.SelectNodes(m_xpath);
                }   
            }

            if (m_nodeList != null)
            {
                // The cursor used by this[int] restarts before the first node after each
                // reselection.
                m_cursor = m_nodeList.GetEnumerator();
                m_cursorPos = -1;
            }
        }

        public virtual String objNodeName()
        {
            String objName = "";
            int i;

            // Example: "orders/order[@id]" gives "order", "item" stays "item", and "*", "." or "~"
            // give an empty string.
            if ((i = m_xpath.LastIndexOf('/')) != -1)
            {               
                objName = m_xpath.Substring(i + 1);
            }
            else
            {
                objName = m_xpath;
            }

            if ((i = objName.IndexOf('[')) != -1)
            {
                objName = objName.Substring(0, i);
            }


            if (objName.IndexOfAny(new char[] {'*', '.', '~'}) != -1)
            {
                return "";
            }
             

            return objName;
        }

        public virtual XmlElement this [int pos]
        {
            get
            {
                // The cursor only moves forward, so a lower position resets it and walks again
                // from the start. For example, at position 4, asking for 2 resets the cursor and
                // calls MoveNext three times.
                if (m_cursorPos > pos)
                {
                    m_cursor.Reset();
                    m_cursorPos = -1;
                }
                
                // MoveNext's result is not checked, so pos must be below the node count.
                while (m_cursorPos<pos)
                {
                    m_cursor.MoveNext();
                    m_cursorPos++;
                }

                return (XmlElement) m_cursor.Current;
            }
        }

        public virtual XmlNodeList list
        {
            get { return m_nodeList; }
        }

        public virtual bool InsertIntoBase
        { get { return m_insertIntoBase;  } }

        public virtual XmlElement getForceBaseEl()
        {
            if (m_baseEl != null)
            {
                return m_baseEl;
            }

            if (m_parent != null)
            {
                return m_parent.getChildElement(m_name, true);
            }

            return null;
        }

        /// <summary>
        /// Looks the element up without creating it; null when there is neither a held element nor
        /// a parent.
        /// </summary>
        public virtual XmlElement BaseEl
        {
            get
            {
                if (m_baseEl != null)
                {
                    return m_baseEl;
                }

                if (m_parent != null)
                {
                    return m_parent.getChildElement(m_name, false);
                }

                return null;
            }
        }
    }
}
