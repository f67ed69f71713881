/*
 * Reads a business object's new, deleted, dirty and validated state from attributes on a backing
 * XmlElement that a subclass provides. Each getter returns the empty or false default when there
 * is no element or the attribute is missing or empty, so an unbacked object reports itself as
 * unchanged. The new and deleted setters write their attribute back, while dirty and validated
 * flags can only be read here. Field-level get, put, remove and set checks are not supported by
 * this type and throw.
 */
using System;
using Swaf;
using System.Xml;
using System.Xml.XPath;

namespace Swaf.BizObj.xml
{
    /**
     *  Something that is a business object with a backing XmlElement
     */
    [Serializable]
    public abstract class XmlBaseBusinessObject : BaseBizObj
    {
        override protected BitFlags DirtyFlags
        {
            get
            {
                if (xmlElement == null)
                    return new BitFlags();

                // The attribute text is parsed by BitFlags; a missing attribute reads as an empty
                // string and yields the empty default above.
                string sValue = xmlElement.GetAttribute("_dirty");
                if (sValue == null || sValue.Length == 0)
                    return new BitFlags();

                return new BitFlags(sValue);
            }
        }

        override public bool isNew
        {
            get
            {
                if (xmlElement == null)
                    return false;

                string sValue = xmlElement.GetAttribute("_new");
                if (sValue == null || sValue.Length == 0)
                    return false;

                // Text that Boolean.Parse rejects, such as yes or 1, is swallowed and read as
                // false rather than raising.
                try
                {
                    return Boolean.Parse(sValue);
                }
                catch (Exception) { }
                return false;
            }
            set
            {
                // Convert.ToString writes True or False, which Boolean.Parse reads back; with no
                // element the value is dropped.
                if (xmlElement != null)
                    xmlElement.SetAttribute("_new", Convert.ToString(value));
            }
        }

        override public bool isDeleted
        {
            get
            {
                if (xmlElement == null)
                    return false;

                string sValue = xmlElement.GetAttribute("_delete");
                if (sValue == null || sValue.Length == 0)
                    return false;

                try
                {
                    return Boolean.Parse(sValue);
                }
                catch (Exception) { }
                return false;
            }
            set
            {
                if (xmlElement != null)
                    xmlElement.SetAttribute("_delete", Convert.ToString(value));
            }
        }

        override protected BitFlags ValidatedFlags
        {
            get
            {
                if (xmlElement == null)
                    return new BitFlags();

                string strValidationFlags = xmlElement.GetAttribute("_validated");
                if (strValidationFlags == null || strValidationFlags.Length == 0)
                    return new BitFlags();

                return new BitFlags(strValidationFlags);
            }
        }
        
        /// <summary>
        /// Every state property here reads from this element, and a null result makes each one
        /// return its default.
        /// </summary>
        protected internal abstract System.Xml.XmlElement xmlElement
        {
            get;
        }
        public XmlBaseBusinessObject( IBizObjDefinition info ) : base(info)
        {            
        }

        override public object Clone()
        {
            // The copy is a new XmlBusinessObject built from this object's definition and its
            // current backing element.
            return new XmlBusinessObject(m_bizObjType, xmlElement);
        }

        /// <summary>
        /// Like the overrides below it, this throws for any input, so field access works only where
        /// a subclass overrides these members.
        /// </summary>
        override protected void removeValue(string fieldName)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        override protected object getSingleName( string singleName )
        {
            throw new Exception("The method or operation is not implemented.");
        }

        override protected object getSingleName( string singleName, object [] extra )
        {
            throw new Exception("The method or operation is not implemented.");
        }

        override protected void putSingleName(string singleName, object val, object extraInfo, bool shouldValueBeFieldType)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        protected override object createPlatformTypeInstance(BizObjField field, object val)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        override public bool containsSingleField(string fieldName)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        override protected bool isSingleFieldSet(string singleName)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
