/*
 * Builds a list of group formatters from the child elements of an XML element, creating each
 * through the application's BizObjGroupFormatters factory keyed by the element's name. Elements
 * for which the factory returns null are left out, and non-element children such as text or
 * comments are skipped.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections;
using System.Xml;
using Swaf.BizObj;

namespace Swaf.DataAccess
{
    public class BizObjGroupContainerNode
    {
        /// <summary>
        /// Only an XmlElement passed as extraInfo configures the groups; the match is not read, and
        /// any other extraInfo leaves the list empty.
        /// </summary>
        public BizObjGroupContainerNode(System.Text.RegularExpressions.Match mr, object extraInfo)
        {
            if (extraInfo != null && extraInfo is XmlElement)
            {
                XmlElement custElem = (XmlElement)extraInfo;

                initializeFromElement(custElem);
            }
        }

        public BizObjGroupContainerNode(XmlElement el, string catalogName)
        {
            m_catalogName = catalogName;

            initializeFromElement(el);
        }

        private void initializeFromElement(XmlElement el)
        {
            IGroupFormatter newGF = null;

            foreach (XmlNode groupTypeNode in el.ChildNodes)
            {
                if (groupTypeNode is XmlElement)
                {
                    XmlElement groupTypeElem = groupTypeNode as XmlElement;

                    newGF = (IGroupFormatter)Application.currentApp.factories["BizObjGroupFormatters"].createFromPattern(groupTypeElem.Name, groupTypeElem);
                    if (newGF != null)
                    {
                        m_groups.Add(newGF);
                    }
                }
            }

        }

        public IList groups { get { return m_groups; } }

        protected string m_catalogName = "";
        protected IList m_groups = new ArrayList();
    }
}
