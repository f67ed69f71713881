/*
 * Holds the group formatters built from a configuration element's children, in document order.
 */
using System.Collections;
using System.Xml;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.Config;
using Swaf.Messaging;
using Swaf.Container;

namespace Swaf.DataAccess {
    public class BizObjGroupContainerNode {
        /// <summary>
        /// The regex match is not consulted; only an XmlElement in extraInfo initializes the node,
        /// and the catalog name stays empty.
        /// </summary>
        public BizObjGroupContainerNode(Match mr, object extraInfo) {
            if (extraInfo != null && extraInfo is XmlElement) {
                XmlElement el = (XmlElement)extraInfo;
                initializeFromElement(el);
            }
        }
        public BizObjGroupContainerNode(XmlElement el, string catalogName) {
            m_catalogName = catalogName;
            initializeFromElement(el);
        }

        private void initializeFromElement(XmlElement el) {
            IGroupFormatter fmt = null;
            XmlElement cEl;
            // Each child element is passed to the BizObjGroupFormatters factory under its element
            // name. Non-element nodes are skipped, as are children for which the factory returns
            // null.
            foreach (XmlNode nd in el.ChildNodes) {
                if (nd is XmlElement) {
                    cEl = (nd as XmlElement);
                    fmt = (IGroupFormatter)Application.currentApp.factories["BizObjGroupFormatters"].createFromPattern(cEl.Name, new object[] {cEl});
                    if (fmt != null) {
                        m_groups.Add(fmt);
                    }
                }
            }
        }

        public IList groups {
            get {
                return m_groups;
            }
        }
        protected string m_catalogName = "";
        protected IList m_groups = (IList)new ArrayList();
    }
}
