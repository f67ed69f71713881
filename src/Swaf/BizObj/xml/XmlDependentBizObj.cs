using System;
using System.Xml;
using System.Collections;
using Swaf.Container;

namespace Swaf.BizObj.xml
{
    /// <summary>
    /// A dependent object holds no element of its own; it asks its parent for its named child each
    /// time, so it follows replacements of that element.
    /// </summary>
    [Serializable]
    /// <summary>This class provides a <but>business object</b> abstraction of an Xml element used for maintaining
    /// dependent objects within parent business objects
    /// context.  This implementation uses <see cref="Swaf.XPath.XPath"/> to interpret field attributes.</summary>    
    public class XmlDependentBizObj : XmlBaseBusinessObject, IXmlNodeParent
	{
        /// <summary>parent of this node</c>, instance variable.</summary>
        protected IXmlNodeParent m_parent;
        /// <summary>Name of the child node</c>, instance variable.</summary>
        protected string m_name;

        /// <summary>Constructor for anonymous dependent objects, which is used for setValue lists that do not have
        /// underlying items yet.</summary>
        /// <param name="type">The representative type of this biz obj.</param>
        /// <param name="parent">The context parent of this dependent object.</param>
        public XmlDependentBizObj(IBizObjDefinition type, IXmlNodeParent parent) : this(type, parent, null) {
            // Repeats what the chained constructor already sets; the name stays null for anonymous
            // objects.
            m_parent = parent;
        }

        /// <summary>Constructor for dependent objects.</summary>
        /// <param name="type">The representative type of this biz obj.</param>
        /// <param name="parent">The context parent of this dependent object.</param>
        /// <param name="name">The name of the child element representing this dependent biz object.</param>
        public XmlDependentBizObj(IBizObjDefinition type, IXmlNodeParent parent, string name):base(type) {
            m_parent = parent;
            m_name = name;
        }

        /// <summary>Get the Xml element for this instance by asking the current parent context.</summary>
        /// <value>The xml element representing the dependent biz obj.</value>
        protected internal override XmlElement xmlElement {
            get {
                // Passes false so reading never creates the element; it may return null when
                // absent.
                return m_parent.getChildElement(m_name, false);
            }
        }

        /// <summary>Get the child element of this biz obj, possibly creating it.</summary>
        /// <param name="name">The name of the child element - not a <c>nameAddress</c>, but a root name that is in the type</param>
        /// <param name="createIfNeeded">Create the element if it is not there?</param>
        /// <returns></returns>
        public XmlElement getChildElement(string name, bool createIfNeeded) {
            XmlElement retVal = null;
            // Names that are not fields of the type return null without touching the XML.
            IBizObjField fieldInfo = (IBizObjField)type.Fields[name];

            if (fieldInfo != null) {
                XmlElement thisEl = m_parent.getChildElement(m_name, createIfNeeded);
                // Attribute fields live on this object's own element, so that element is returned.
                if (fieldInfo.BizType == BizFieldType.NetClass) {
                    return thisEl;
                }
                else if (thisEl != null) {
                    retVal = Cmn.findChildWithName(thisEl, name);
                    if (retVal == null) {
                        if (createIfNeeded) {
                            retVal = (XmlElement)thisEl.AppendChild(thisEl.OwnerDocument.CreateElement(name));
                        }
                    }
                }
            }
            return retVal;
        }

		/// <summary>Get a base object representation of this dependent object.</summary>
		public override IBizObj Reference {
			get { 
				// The reference is a standalone object bound to the current element, so it does
				// not follow later changes in the parent.
				return new XmlBusinessObject(objType, xmlElement);
			}
		}

        /// <summary>Get the type of this dependent object.</summary>
        /// <returns><see cref="IBizObjDefinition">The type of this business object.</see></returns>
        internal IBizObjDefinition objType
        {
            get
            {
                return type;
            }
        }
        
		#region IEnumerable members
		/// <summary>Get the enumerator of the underlying xml element.</summary>
		public override IEnumerator GetEnumerator() {
			// Throws when the element does not exist yet, since xmlElement is then null.
			return xmlElement.GetEnumerator();
		}
		#endregion

    }
}
