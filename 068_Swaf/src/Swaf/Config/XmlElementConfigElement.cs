using System;
using System.Collections;
using System.Xml;
using Swaf.Xml;

namespace Swaf.Config
{
  public class XmlElementConfigElement : IConfigElement
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="context"></param>
    /// <param name="el"></param>
    public XmlElementConfigElement(IDictionary context, XmlElement el)
    {
      m_context = context;
      m_el = el;
    }

    /// <summary>
    /// HACK: this exposes some data that cannot be gained from the IConfigElement interface
    /// which is used by TaskConfigurator to create reverse mapping of xml config to input objects
    /// </summary>
    public XmlElement Element
    {
      get {return m_el;}
    }
    public IDictionary Context
    {
      get { return m_context; }
    }

    /// <summary>
    /// returns the (redundant) InnerXml. for xml-valued attributes, we must use the InnerXml.
    /// An attribute with XML value is actualled parsed as a very complex child node structure; 
    /// if we try to return the text of it's child nodes, it will pull in the values of the child nodes, 
    /// and not the whole document with the markup, which is what is wanted.
    /// </summary>
    /// <returns></returns>
    public string getChildText()
    {
      return getChildText((string)null);
    }

    /// <summary>
    /// A null element gives an empty string rather than defaultValue; an element with no children,
    /// or with empty inner XML, gives defaultValue.
    /// </summary>
    public string getChildText(string defaultValue)
    {
      if (m_el == null) 
      {
        return "";
      }
      if (m_el.ChildNodes.Count == 0) 
      {
        return defaultValue;
      }
      string value =  m_el.InnerXml;
      if (value != null && value.Length != 0) 
      {
        return value;
      }
      return defaultValue;
    }
    public string getAttribute(string name)
    {
      return getAttribute(name, null);
    }
    public string getAttribute(string name, string defaultValue)
    {
      // As in getChildText, a null element gives an empty string and not the default.
      if (m_el == null) 
      {
        return "";
      }
      XmlAttribute attribute = m_el.GetAttributeNode(name);
      if (attribute == null) 
      {
        return defaultValue;
      }
      return attribute.Value;
   }
    public void checkIllegalAttributes(string[] legalAttributes)
    {
      if (m_el == null) 
      {
        return;
      }
      XmlAttributeCollection attribs = m_el.Attributes;
      for (int i=0; i<attribs.Count; i++) {
        string attributeName = attribs[i].Name;
        bool isValid = false;
        for (int j=0; j<legalAttributes.Length; j++) {
          if (legalAttributes[j].Equals(attributeName))
          {
            isValid = true;
            break;
          }
        }
        if (!isValid) {
          throw new BadConfigException(string.Format("{0}(Line {1} Pos {2}) : {3} : unexpected attribute '{4}'",
            m_context["filename"], LineNumber, LinePosition, m_context["path"], attributeName));
        }
      }

    }



    public System.Collections.IList checkUnknownAttributes(string[] legalAttributes)
    {
      IList unknowns = new ArrayList();
      if (m_el != null) 
      {
        XmlAttributeCollection attribs = m_el.Attributes;
        for (int i=0; i<attribs.Count; i++) {
          string attributeName = attribs[i].Name;
          bool isValid = false;
          for (int j=0; j<legalAttributes.Length; j++) {
            if (legalAttributes[j].Equals(attributeName))
            {
              isValid = true;
              break;
            }
          }
          if (!isValid) {
            unknowns.Add(new string[]{attributeName, attribs[i].Value});
          }
        }
      }
      return unknowns;
    }

    public int LineNumber
    {
      get
      {
        // The line and position are known only when the element was loaded as a
        // LineInfoXmlElement; otherwise both read as 0.
        if (m_el is LineInfoXmlElement) 
        {
          return ((LineInfoXmlElement)m_el).LineNumber;
        }
        return 0;
      }
    }


    public int LinePosition
    {
      get
      {
        if (m_el is LineInfoXmlElement) 
        {
          return ((LineInfoXmlElement)m_el).LinePosition;
        }
        return 0;
      }
    }

    #region protected
    protected XmlElement m_el;
    protected IDictionary m_context;
    #endregion
  }
}
