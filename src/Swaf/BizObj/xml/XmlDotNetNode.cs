/*
 * Reads and writes one business-object field's value inside an XML element that a parent object
 * supplies, looked up by the field's name. Inside that element the value is stored either as an
 * attribute named after the field or as a child element of that name. The attribute is checked
 * first, and the child is looked for only when no attribute exists. put writes through whichever
 * form is present. get converts an attribute to the type of the field's sample value, and falls
 * back to that sample value when nothing is stored.
 */
using System;
using System.Collections;
using System.Xml;
using Swaf.Logging;
using Swaf.Container;


namespace Swaf.BizObj.xml
{
/// <summary>
/// Represents a child of a dotnet-based .NET business object.
/// </summary>
[Serializable]
public class XmlDotNetNode : INameAddressSupport
{
    /// <summary>
    /// Field description whose Name keys both the element asked of the parent and the attribute or
    /// child inside it; its SampleValue supplies both the target type for conversion and the
    /// default returned by get.
    /// </summary>
    protected IBizObjField m_field;
    /// <summary>
    /// Owner of the XML; it hands out the element that holds this field's value.
    /// </summary>
    protected IXmlNodeParent m_parent;

    public XmlDotNetNode(IBizObjField field, IXmlNodeParent parent)
    {
        m_field = field;
        m_parent = parent;
    }

    //*** implements INameAddressSupport
    //********************************************************
    public virtual bool isGetOnly
    {
        get { return false; }
    }

    //********************************************************
    public virtual void put(string nameAddress, object val)
    {
        put(nameAddress, val, null);
    }

    //********************************************************
    public virtual void put(string nameAddress, object val, object extraInfo)
    {
        // Passes true here but false in get; if the parent still returns null, put silently writes
        // nothing.
        XmlElement overall = m_parent.getChildElement(m_field.Name, true);
        if (overall != null)
        {
            XmlAttribute attKey = overall.GetAttributeNode(m_field.Name);
            XmlElement childKey = null;

            // A child element is sought only when no attribute exists, so if both exist the
            // attribute always wins, for reads as well as writes.
            if (attKey == null)
            {
                childKey = getChildElementWithName(m_field.Name, overall);
            }

            if (attKey != null)
            {
                // A null value removes the attribute or child; when neither exists the value is
                // written as an attribute.
                if (val == null)
                    overall.RemoveAttributeNode(attKey);
                else
                    attKey.Value = val.ToString();
            }
            else if (childKey != null)
            {
                if (val == null)
                    overall.RemoveChild(childKey);
                else
                    childKey.InnerText = val.ToString();
            }
            else if (val != null)
            {
                // Reached only when neither form exists yet, so a new value always starts out as
                // an attribute, which later writes then keep updating.
                overall.SetAttribute(m_field.Name, val.ToString());
            }
        }
    }
    //********************************************************
    public object get(string nameAddress, object oneArg)
    {
        return get(nameAddress, new object[] { oneArg });
    }

    //********************************************************
    public object get(string nameAddress)
    {
        return get(nameAddress, new object[0]);
    }

    //********************************************************
    public virtual object get(string nameAddress, params object[] infoArgs)
    {

        XmlElement overall = m_parent.getChildElement(m_field.Name, false);
        if (overall != null)
        {
            XmlAttribute attKey = overall.GetAttributeNode(m_field.Name);
            XmlElement childKey = null;

            if (attKey == null)
            {
                childKey = getChildElementWithName(m_field.Name, overall);
            }

            if (attKey != null)
            {
                object valTrans;
                try
                {
                    // Parses the attribute text as the runtime type of the sample value; any
                    // exception from Serialization, such as text that does not fit that type,
                    // falls back to returning the raw attribute string.
                    valTrans = Serialization.deserialize(m_field.SampleValue.GetType().FullName,
                                                         attKey.Value);
                }
                catch (Exception)
                {
                    valTrans = attKey.Value;
                }

                return valTrans;
            }
            else if (childKey != null)
            {
                // Child element text comes back as a plain string, without the type conversion
                // that attribute values get.
                return childKey.InnerText;
            }
        }

        // Returned when the parent has no element yet or neither an attribute nor a child holds
        // the value, so callers still receive a value of the field's type.
        return m_field.SampleValue;

    }


    //********************************************************
    public virtual Swaf.Container.XmlSerializationSupport SerializationSupport
    {
        get { return Swaf.Container.XmlSerializationSupport.AsAttribute; }
    }


    //********************************************************
    public virtual string Xml
    {
        get { return null; }
    }

    //********************************************************
    public virtual string getXml(string options)
    {
        return null;
    }

    //********************************************************
    public virtual bool containsField(string nameAddress)
    {
        return false;
    }

    //**** implements IEnumerable
    //********************************************************
    public IEnumerator GetEnumerator()
    {
        return null;
    }

    //********************************************************
    protected XmlElement getChildElementWithName(string name, XmlElement node)
    {
        return Cmn.findChildWithName(node, name);
    }
}}
