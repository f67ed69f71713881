using System;
using System.Xml;
using System.Collections;
using Swaf.Container;

namespace Swaf.BizObj.xml
{
    [Serializable]
    /// <summary>This class provides a <but>business object</b> abstraction of an Xml document
    /// that is element centric.  This implementation uses <see cref="Swaf.XPath.XPath"/> to interpret field attributes.</summary>    
    public class XmlBusinessObject : XmlBaseBusinessObject, IXmlNodeParent
	{
        /// <summary>base element considered the root of this drill towards fields,
        /// but not necessarily of the entire document.</summary>
        private XmlElement m_base;

        /// <summary>Protected constructor intended for internal use, made public for possible use by client
        /// code referencing BO's in an essential way.  Alternatively, you can pass instances
        /// to the <see cref="BizObjectManager"/> factory method to get one back. Another alternative is to
        /// create instances from XPath queries.</summary>
        /// <param name="type">type of the underlying business object</param>
        /// <param name="baseEl">xml element the object corresponds to directly.</param>
        public XmlBusinessObject(IBizObjDefinition type, XmlElement baseEl):base(type) {
            // The element is held directly, not looked up, so changes go straight to that node.
            m_base = baseEl;
        }

        /// <summary>Get the current <see cref="XmlDocument"/> for the underlying storage.</summary>
        /// <value><see cref="XmlDocument"/></value>
        protected internal override XmlElement xmlElement {
            get {
                return m_base;
            }
        }

        /// <summary>Used when sharing an underlying storage mechansim with <see cref="XmlDependentBizObj"/> with
        /// no overhead.  The backing xmlelement can change over the life of the object</summary>
        /// <param name="el">A new element to assume for this instance's identity.</summary>
        protected internal void setElement(XmlElement el) {
            m_base = el;
        }

        /// <summary>Protected helper method allowing creating of fields (typically as a result
        /// of calling <see cref="BaseBusinessObject.put"/> with a <paramref>nameAddress</paramref>.</summary>
        /// <param name="name">The name of the element belonging to the underlying xml instance.</param>
        /// <param name="createIfNeeded">Create the element if it does not already exist.</param>
        public XmlElement getChildElement(string name, bool createIfNeeded) {
            XmlElement retVal = null;
            IBizObjField fieldInfo = (IBizObjField)type.Fields[name];

            if (fieldInfo != null) {
                // Attribute fields are stored on the base element itself rather than on a child.
                if (fieldInfo.BizType == BizFieldType.Attribute) {
                    return m_base;
                }
                else {
                    retVal = Cmn.findChildWithName(m_base, name);
                    if (retVal == null) {
                        if (createIfNeeded) {
                            // Missing element fields are appended at the end of the base element,
                            // in the same document.
                            retVal = (XmlElement)m_base.AppendChild(m_base.OwnerDocument.CreateElement(name));
                        }
                    }
                }
            }
            return retVal;
        }

        #region IEnumerable member support

        /// <summary>Enumeration is not supported; always returns null.</summary>
        public override IEnumerator GetEnumerator() {
            return null;
        }
        #endregion
    }
}
