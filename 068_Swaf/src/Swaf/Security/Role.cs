/*
 * Security role that carries only a name. The name is taken from a string, from an element's
 * "name" attribute, or from an INameAddressSupport value. The name is serialized under the key
 * "name".
 */
using System;
using System.Xml;
using System.Runtime.Serialization;
using Swaf.Container;

namespace Swaf.Security
{

  [Serializable()]
  public class Role : IRole, ISerializable
  {
    protected string m_name = "";

    public Role(string name)
    {
      m_name = name;
    }
    
    public Role(XmlElement ele) 
    {
      // If the element has no "name" attribute, GetAttribute returns an empty string, so the name
      // is empty.
      m_name = ele.GetAttribute("name");
    }

    public Role(INameAddressSupport source, string nameElement)
    {
      // The value at the given address is cast to string, so a value of any other type throws
      // InvalidCastException.
      m_name = (string)source.get(nameElement);
    }

    public string name
    {
      get { return m_name; }
    }

    //deserialization ctor
    public Role(SerializationInfo info, StreamingContext context)
    {
      m_name = info.GetString("name");
    }

    //serialization
    public void GetObjectData (SerializationInfo info, StreamingContext context)
    {
      info.AddValue("name", m_name); 
    } 
  }
}
