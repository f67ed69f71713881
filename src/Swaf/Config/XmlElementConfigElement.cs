using System;
using System.Xml;
using System.Collections;
using Swaf.Xml;

namespace Swaf.Config
{
    /// <summary>
    /// Configuration element for an XML element 
    /// </summary>
    public class XmlElementConfigElement : IConfigElement
    {
        /// <summary>
        /// Either field may be null. A null element makes every accessor return an empty or neutral
        /// value instead of throwing.
        /// </summary>
        protected XmlElement m_el;
        protected IDictionary m_context;

        public XmlElementConfigElement(IDictionary context, XmlElement el)
        {
            m_context = context;
            m_el = el;
        }

        /// <summary>
        /// The XmlElement used for initialization of the object this configuration element pertains to.
        /// </summary>
        public XmlElement Element
        {
            get { return m_el; }
        }

        /// <summary>
        /// Context based data
        /// </summary>
        public IDictionary Context
        {
            get { return m_context; }
        }

        /// <summary>
        /// Get the child text of this element
        /// </summary>
        /// <returns>the child text of this element</returns>
        public string getChildText()
        {
            return this.getChildText(null);
        }
        /// <summary>
        /// Retrieves the textual content of the element retrieved from GetElementByTagName.
        /// </summary>
        /// <param name="defaultValue">The value to return if the tagName has no text in the xml file.</param>
        /// <returns>The textual data for the given xml element</returns>
        public string getChildText(string defaultValue)
        {
            // A missing element returns "" rather than defaultValue. This differs from the
            // no-children case below, which does return defaultValue.
            if (m_el == null)
                return "";

            if (m_el.ChildNodes.Count == 0)
                return defaultValue;

            string innerText = null;
            // CDATA content is taken as its raw text. Otherwise InnerXml is used, so any child
            // markup is returned verbatim and entities stay escaped.
            if (m_el.FirstChild is XmlCDataSection)
                innerText = m_el.FirstChild.InnerText;
            else
                innerText = m_el.InnerXml;

            // Text counted as empty by Cmn.IsEmpty also falls back to the default.
            return Cmn.IsEmpty(innerText) ? defaultValue : innerText;
        }

        /// <summary>
        /// Get the desired attribute from the current element.
        /// </summary>
        /// <param name="name">The attribute to get.</param>
        /// <returns>Value of the attribute or null if the attribute is not present.</returns>
        public string getAttribute(string name)
        {
            return this.getAttribute(name, null);
        }
        /// <summary>
        /// Get the desired attribute from the current element.
        /// </summary>
        /// <param name="name">The attribute to get.</param>
        /// <param name="defaultValue">Value to return if attribute is not found.</param>
        /// <returns>Value of the attribute or the default value if the attribute is not present.</returns>
        public string getAttribute(string name, string defaultValue)
        {
            // As with getChildText, a missing element gives "" and not the supplied default.
            if (m_el == null)
                return "";

            // An attribute present with an empty value returns "". Only an absent attribute
            // returns the default.
            XmlAttribute attr = m_el.GetAttributeNode(name);
            return (attr != null) ? attr.Value : defaultValue;
        }

        /// <summary>
        /// Throw an exception if the current object has unknown attributes.
        /// </summary>
        /// <param name="legalAttributes">List of attributes that are valid</param>
        public void checkIllegalAttributes(string[] legalAttributes)
        {
            if (m_el == null)
                return;

            XmlAttributeCollection attrs = m_el.Attributes;

            // Names are compared case-sensitively with exact Equals, including any namespace
            // prefix. The first attribute not listed aborts the check.
            for (int i = 0; i < attrs.Count; i++)
            {
                string attrName = attrs[i].Name;
                bool found = false;
                for (int j = 0; j < legalAttributes.Length; j++)
                    if (legalAttributes[j].Equals(attrName))
                    {
                        found = true;
                        break;
                    }

                // The message is built from "filename" and "path" entries in the context
                // dictionary. A null context throws here instead of producing BadConfigException.
                if (!found)
                    throw new BadConfigException(String.Format("{0}(Line {1} Pos {2}) : {3} : unexpected attribute '{4}'",
                        m_context["filename"], this.LineNumber, this.LinePosition,
                        m_context["path"], attrName));
            }
        }

        /// <summary>
        /// Get any unknown attributes, element outerxml pair
        /// </summary>
        /// <param name="legalAttributes">List of attributes that are valid and known</param>
        /// <returns>The unknown attributes in a string[] containing the attribute name and attribute value(e.g. name,SWAF.Parameters,value,UnknownAttributeName)</returns>
        public IList checkUnknownAttributes(string[] legalAttributes)
        {
            // Unlike checkIllegalAttributes, this collects every unknown attribute as a {name,
            // value} pair and never throws. The result is empty when the element is null.
            IList unknownAttributes = new ArrayList();
            if (m_el != null)
            {
                XmlAttributeCollection attrs = m_el.Attributes;

                for (int i = 0; i < attrs.Count; i++)
                {
                    string attrName = attrs[i].Name;
                    bool found = false;
                    for (int j = 0; j < legalAttributes.Length; j++)
                        if (legalAttributes[j].Equals(attrName))
                        {
                            found = true;
                            break;
                        }

                    if (!found)
                        unknownAttributes.Add(new String[] { attrName, attrs[i].Value });
                }
            }
            return unknownAttributes;
        }

        public int LineNumber
        {
            get
            {
                // Line info exists only when the document was loaded with LineInfoXmlElement
                // nodes. Otherwise 0 is reported, as well as for a null element.
                LineInfoXmlElement linfo = m_el as LineInfoXmlElement;
                return linfo != null ? linfo.LineNumber : 0;
            }
        }

        public int LinePosition
        {
            get
            {
                LineInfoXmlElement linfo = m_el as LineInfoXmlElement;
                return linfo != null ? linfo.LinePosition : 0;
            }
        }
    }
}
