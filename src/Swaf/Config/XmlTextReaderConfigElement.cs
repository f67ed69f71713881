/*
 * Config element over a forward-only XmlTextReader that the caller has positioned on an element.
 * Attributes are read in place on the reader. Element and getChildText instead consume the
 * element's content through a subtree reader and set ReadThroughChildren. That tells the caller
 * that the reader has already moved to the end of the element. Only one of the two consuming reads
 * can be made for each element.
 */
using System;
using System.Collections;
using System.Xml;

namespace Swaf.Config
{
  public class XmlTextReaderConfigElement : IConfigElement
  {
	  #region fields
    protected IDictionary m_context;
    protected XmlTextReader m_xmlReader;
    protected bool m_readThroughChildren;
	  #endregion
	  #region constructors
    public XmlTextReaderConfigElement(IDictionary context, XmlTextReader xmlReader)
    {
      m_context = context;
      m_xmlReader = xmlReader;

      // Starts false and becomes true after the first call to Element or getChildText.
      m_readThroughChildren = false;
    }
	  #endregion
	  #region IConfigElement Members
	  #region properties
    public IDictionary Context
    {
      get {return m_context;}
    }
    public XmlTextReader textReader
    {
      get {return m_xmlReader;}
    }
    public bool ReadThroughChildren
    {
      get
      {
        return m_readThroughChildren;
      }
    }
    /// <summary>
    /// Every read consumes the element from the reader, leaving it on the element's end tag (or on
    /// the element itself when empty), so a second read fails. The flag records that the children
    /// have already been read through.
    /// </summary>
    public XmlElement Element
    {
      get
      {
        // A new standalone document is built from the element's outer XML, so the returned element
        // is not linked to the reader and belongs to a fresh document.
        XmlDocument doc = new XmlDocument();
        string docStr;
        using (XmlReader sub = m_xmlReader.ReadSubtree())
        {
          sub.MoveToContent();
          docStr = sub.ReadOuterXml();
        }
        doc.LoadXml(docStr);
        m_readThroughChildren = true;      
        return doc.DocumentElement;
      }
    }

	  #endregion
	  #region methods
    /// <summary>
    /// Reachable only through the IConfigElement interface; it passes null as the default.
    /// </summary>
    string IConfigElement.getChildText()
    {
      return getChildText(null);
    }
    public string getChildText(string defaultValue)
    {
      // The children are read through a subtree reader, which leaves the reader on the element's
      // end tag (or on the element itself when empty); the caller's next Read moves past it.
      string rtn;
      using (XmlReader sub = m_xmlReader.ReadSubtree())
      {
        sub.MoveToContent();
        rtn = sub.ReadInnerXml();
      }
      m_readThroughChildren = true;
      // The default is returned only when the inner XML comes back null.
      if (rtn != null) 
      {
        return rtn;
      }
      return defaultValue;
    }
    /// <summary>
    /// Reachable only through the IConfigElement interface; a missing attribute gives null.
    /// </summary>
    string IConfigElement.getAttribute(string name)
    {
      return getAttribute(name, null);
    }
    public string getAttribute(string name, string defaultValue)
    {
     // XmlTextReader.GetAttribute returns null for a missing attribute, and the default replaces
     // it.
     string value = m_xmlReader.GetAttribute(name); 
      if (value != null) 
      {
        return value;
      }
      return defaultValue;
    }
    public void checkIllegalAttributes(string[] legalAttributes)
    {
      // Walks the attributes on the reader itself and throws at the first name not found in the
      // list, which is compared case-sensitively.
      if(m_xmlReader.MoveToFirstAttribute())
      {
        do {
          string attributeName = m_xmlReader.Name;
          bool isValid = false;
          for (int i=0; i<legalAttributes.Length; i++) {
            if (legalAttributes[i].Equals(attributeName))
            {
              isValid = true;
              break;
            }
          }
          if (!isValid) {
            throw new BadConfigException(string.Format("{0} : {1} : unexpected attribute '{2}'",
              m_context["filename"], m_context["path"], attributeName));
          }
        } while (m_xmlReader.MoveToNextAttribute());
      }
      // Moves the reader from the last attribute back to the element, so later attribute reads and
      // the subtree reads in Element and getChildText start from the element.
      m_xmlReader.MoveToElement();
    }

    /// <summary>
    /// Same walk as checkIllegalAttributes, but each unknown attribute is collected as a two-item
    /// array of name and value instead of throwing.
    /// </summary>
    public IList checkUnknownAttributes(string[] legalAttributes)
    {
      IList unknowns = new ArrayList();

      if (m_xmlReader.MoveToFirstAttribute())
      {
        do 
        {
          string attributeName = m_xmlReader.Name;
          bool isValid = false;
          for (int i=0; i<legalAttributes.Length; i++) 
          {
            if (legalAttributes[i].Equals(attributeName))
            {
              isValid = true;
              break;
            }
          }
          if (!isValid) 
          {
            unknowns.Add(new string[]{attributeName, m_xmlReader.Value});
          }
        } 
        while (m_xmlReader.MoveToNextAttribute());
      }
      m_xmlReader.MoveToElement();
      return unknowns;
    }


    public int LineNumber
    {
      // Taken from the reader's current position, so it matches the element only while the reader
      // has not moved past it.
      get { return m_xmlReader.LineNumber; }
    }

    public int LinePosition
    {
      get { return m_xmlReader.LinePosition; }
    }

	  #endregion
	  #endregion
  }
}
