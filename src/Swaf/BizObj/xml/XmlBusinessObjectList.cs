/*
 * Presents the elements of a ListState's XmlNodeList as a list of business objects. Each indexed
 * read wraps the element at that position in a fresh XmlBusinessObject. An XmlDependentBizObj
 * built with this list as its IXmlNodeParent supplies the list's object type. getXml streams all
 * items into one wrapper element, and insertNew adds a new XML element beside the existing items
 * or under the state's base element.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using Swaf.BizObj.xml; // IXmlNodeParent

namespace Swaf.BizObj.xml
{
  [Serializable]
  public class XmlBusinessObjectList : BaseBizObjList, IXmlNodeParent
  {
    private ListState m_state;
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
      m_bizobj = new XmlDependentBizObj(objType, (IXmlNodeParent)this);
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
        // A missing state or node list counts as an empty list.
        if (m_state != null && m_state.list != null)
          return m_state.list.Count;

        return 0;
      }
    }

    public override IBizObj search(string fieldList, object matchValue)
    {
      return search(fieldList, matchValue, false);
    }

    public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
    {
      return null;
    }

    /// <summary>
    /// Every name and createIfNeeded value yields the same element: the one at m_listPos, or null
    /// when that position falls outside the list.
    /// </summary>
    public XmlElement getChildElement(string name, bool createIfNeeded)
    {
      return currentXmlElement;
    }

    protected XmlElement currentXmlElement
    {
      get
      {
        int size = numElements;

        if (size > 0 && m_listPos >= 0 && m_listPos < size)
          return (XmlElement)m_state.list[m_listPos];

        return null;
      }
    }

    public override string Xml
    {
      get
      {
        return getXml("public");
      }
    }

    public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
    {
      return getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
    }

    public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
    {
      StringWriter sw = null;
      bool xmlOutWasNill = false;
      // With no writer supplied, output goes to an in-memory buffer and is returned as a string;
      // with a caller's writer, the XML is appended there and null is returned.
      if (xmlOut == null)
      {
        sw = new StringWriter(new StringBuilder(100000));
        xmlOut = new XmlTextWriter(sw);
        xmlOutWasNill = true;
      }

      xmlOut.WriteStartElement(name);

      XmlNodeList l = m_state.list;
      if (l != null && l.Count > 0)
      {
        // One object is reused for every item by swapping its element, instead of allocating one
        // per item.
        XmlBusinessObject bizo = new XmlBusinessObject(m_bizobj.objType, null);

        for (int i = 0; i < l.Count; ++i)
        {
          bizo.setElement((XmlElement)l[i]);


          bizo.getXml(null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }
      }

      xmlOut.WriteEndElement();

      if (xmlOutWasNill)
      {
        // Closing the XmlTextWriter flushes its buffered output into the StringWriter before the
        // text is read.
        xmlOut.Close();
        sw.Close();
        return sw.ToString();
      }
      else
        return null;
    }
    public override IBizObj insertNew()
    {
      IBizObj o = null;
      XmlElement newEl = null;

      int num = numElements;
      // The node name comes from the state, falling back to the type name when it is empty.
      string nodeName = m_state.objNodeName();
      if (nodeName == null || nodeName.Length == 0)
        nodeName = m_bizobj.type.Name;

      // Example: with three items, the new element is appended to the parent of item 2, so it
      // becomes that parent's last child. With no items it goes under BaseEl only when
      // InsertIntoBase is set; otherwise nothing is inserted and null is returned.
      if (num > 0)
      {
        XmlElement oEl = (XmlElement)m_state.list[num - 1];
        newEl = (XmlElement)oEl.ParentNode.AppendChild(oEl.OwnerDocument.CreateElement(nodeName));
      }
      else if (m_state.InsertIntoBase == true)
      {
        // The element from getForceBaseEl supplies only the owner document for the new node.
        XmlElement forceEl = m_state.getForceBaseEl();
        newEl = (XmlElement)m_state.BaseEl.AppendChild(forceEl.OwnerDocument.CreateElement(nodeName));
      }

      if (newEl != null)
        o = new XmlBusinessObject(m_bizobj.objType, newEl);

      if (o != null)
        o.isNew = true;  // not sure if we really need to do this
      return o;
    }

    public override IBizObj insertNewMakeCopy(IBizObj obj)
    {
      return insertNew();
    }

    public override void refresh()
    {
      m_state.refresh();
    }

    public override string ToString()
    {
      return this.Xml;
    }

    protected IBizObj getElementAtIndex(int pos)
    {

      IBizObj o = null;
      // Out-of-range positions, including any position in an empty list, give null. In range, each
      // call wraps the element in a new object, so two reads of one index give separate objects
      // over the same XML.
      if (pos >= 0 && pos < numElements)
      {
        XmlElement el = (XmlElement)m_state.list[pos];
        o = new XmlBusinessObject(objectType, el);
      }

      return o;
    }

    public override object Clone()
    {
      return null;
    }

    public override IBizObjCursor createCursor()
    {
      return new XmlBizObjCursor(this);
    }

    public override void removeAt(int index)
    {
    }

    public override IBizObj this[int index]
    {
      get
      {
        return getElementAtIndex(index);
      }
      set
      {
      }
    }

    public override void Clear()
    {
      // do nothing right now
    }
  }
}
