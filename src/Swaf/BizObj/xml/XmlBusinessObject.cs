/*
 * Exposes a business object whose bookkeeping lives directly on an XmlElement. The base class
 * reads the new, deleted, dirty and validated state from the "_new", "_delete", "_dirty" and
 * "_validated" attributes of whatever element the subclass supplies. XmlBusinessObject supplies it
 * from a single held element that setElement can swap, so one instance can be pointed at many
 * elements in turn. getChildElement maps a field name to the child element that holds that field,
 * adding the child on request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Swaf.BizObj.xml
{
  [Serializable]
  public abstract class XmlBaseBusinessObject : BaseBizObj
  {
    #region retrievers and modifiers for xml objects. (inline for speed)

    protected internal abstract XmlElement xmlElement { get; }

    /// <summary>
    /// GetAttribute returns an empty string for a missing attribute, so both a null element and an
    /// absent attribute give an empty flag set instead of failing.
    /// </summary>
    protected override BitFlags DirtyFlags
    {
      get
      {
        BitFlags flags;
        XmlElement el = xmlElement;
        if (el == null)
          return new BitFlags();

        string val = el.GetAttribute("_dirty");
        if (val == null || val.Length == 0)
          return new BitFlags();

        flags = new BitFlags(val);
        return flags;
      }
    }

    public override bool isNew
    {
      get
      {
        bool isNew;
        XmlElement el = xmlElement;
        if (el == null)
          return false;
        string val = el.GetAttribute("_new");

        if (val == null || val.Length == 0)
          return false;

        // The setter writes Convert.ToString(bool), that is "True" or "False", which bool.Parse
        // reads back case-insensitively; any other text counts as not new.
        try
        {
          isNew = bool.Parse(val);
        }
        catch (Exception)
        {
          isNew = false;
        }
        return isNew;
      }
      // With no element the assignment is dropped without any error.
      set
      {
        if (xmlElement != null)
          xmlElement.SetAttribute("_new", Convert.ToString(value));
      }
    }

    public override bool isDeleted
    {
      get
      {
        bool isDeleted;
        XmlElement el = xmlElement;
        if (el == null)
          return false;

        string val = el.GetAttribute("_delete");

        if (val == null || val.Length == 0)
          return false;

        try
        {
          isDeleted = bool.Parse(val);
        }
        catch (Exception)
        {
          isDeleted = false;
        }
        return isDeleted;
      }
      set
      {
        if (xmlElement != null)
          xmlElement.SetAttribute("_delete", Convert.ToString(value));
      }
    }
    protected override BitFlags ValidatedFlags
    {
      get
      {
        BitFlags flags;
        XmlElement el = xmlElement;
        if (el == null)
          return new BitFlags();

        string val = el.GetAttribute("_validated");
        if (val == null || val.Length == 0)
          return new BitFlags();

        flags = new BitFlags(val);
        return flags;
      }
    }
    #endregion

    public XmlBaseBusinessObject(IBizObjDefinition info)
      : base(info)
    {
    }

    /// <summary>
    /// The clone wraps the same XmlElement, not a copy, so edits through either object land in the
    /// same XML.
    /// </summary>
    public override object Clone()
    {
      return new XmlBusinessObject(m_bizObjType, xmlElement);
    }

    protected override void removeValue(string fieldName)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    #region retrievers and modifiers for xml objects. (inline for speed) - RECALL
    protected override object getSingleName(string singleName)
    {
      throw new Exception("The method or operation is not implemented.");
    }
    protected override object getSingleName(string singleName, object[] extra)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    protected override void putSingleName(string singleName, object val, object extraInfo, bool shouldValueBeFieldType)
    {
      throw new Exception("The method or operation is not implemented.");
    }
    protected override object createPlatformTypeInstance(BizObjField field, object val)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public override bool containsSingleField(string fieldName)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    protected override bool isSingleFieldSet(string singleName)
    {
      throw new Exception("The method or operation is not implemented.");
    }
    #endregion
  }


  [Serializable]
  public class XmlBusinessObject : XmlBaseBusinessObject, IXmlNodeParent
  {
    private XmlElement m_base;

    public XmlBusinessObject(IBizObjDefinition type, XmlElement baseEl)
      : base(type)
    {
      m_base = baseEl;
    }

    #region retrievers and modifiers for xml objects. (inline for speed)
    protected internal override XmlElement xmlElement
    {
      get
      {
        return m_base;
      }
    }

    /// <summary>
    /// Lets a caller reuse one object for many elements; XmlBusinessObjectList.getXml does this to
    /// write out each list item without allocating a wrapper per item.
    /// </summary>
    protected internal void setElement(XmlElement el)
    {
      m_base = el;
    }

    #endregion

    public XmlElement getChildElement(string name, bool createIfNeeded)
    {
      XmlElement el = null;
      // A name that is not defined on the type returns null without touching the XML.
      IBizObjField bfield = (IBizObjField)type.Fields[name];
      if (bfield != null)
      {
        // A NetClass field is stored on the object's own element, so that element is handed back
        // instead of a child.
        if (bfield.BizType == BizFieldType.NetClass)
          return m_base;

        el = Cmn.findChildWithName(m_base, name);
        if (el == null && createIfNeeded == true)
        {
          // The new child is created in the base element's own document and appended as its last
          // child.
          el = (XmlElement)m_base.AppendChild(m_base.OwnerDocument.CreateElement(name));
        }
      }
      return el;
    }

    public override IEnumerator GetEnumerator()
    {
      return null;
    }
  }
}
