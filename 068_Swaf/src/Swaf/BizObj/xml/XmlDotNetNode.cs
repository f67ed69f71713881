using Swaf;
using Swaf.BizObj;
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using Swaf.Container;






namespace Swaf.BizObj.xml
{
	/// <summary>
	/// A name-addressable node that keeps the value of a business object field
	/// either as an attribute or as a child element of its parent's XML.
	/// </summary>
	[Serializable]
	public class XmlDotNetNode : INameAddressSupport, System.Collections.IEnumerable
	{
		/// <summary>
		/// The field name is used both for the element found in the parent and for the attribute or
		/// child element that holds the value.
		/// </summary>
		protected IBizObjField m_field;
		
		protected IXmlNodeParent m_parent;
		
		public XmlDotNetNode(IBizObjField field, IXmlNodeParent parent)
		{
			m_field = field;
			m_parent = parent;
		}

		public virtual bool isGetOnly
		{
			get { return false; }
		}

		public virtual void put(string nameAddress, object val) 
		{
			put(nameAddress,val,null);
		}
		
		/// <summary>Sets the value of the field, kept either as an attribute
		/// or as a child element, and removes it when the value is null
		/// </summary>
		public virtual void put(string nameAddress, object val, object extraInfo) 
		{
			// we store the value of field as either an attribute or a text element.
			// this function will look for either and modify the value as appropriate
			XmlElement classElement = m_parent.getChildElement(m_field.Name,true);
			if (classElement != null)
			{
				XmlAttribute valueAttrib = classElement.GetAttributeNode(m_field.Name);
				XmlElement valueElement = null;
				
				// An attribute takes precedence. A child element is searched only when no
				// attribute of that name exists.
				if (valueAttrib == null)
				{
					valueElement = Cmn.findChildWithName(classElement, m_field.Name);
				}
				
				// either "field" value exists...
				if (valueAttrib != null) 
				{
					// if setting null, just remove it
					if (val == null)
					{
						classElement.RemoveAttributeNode(valueAttrib);
					}
					else
					{
						valueAttrib.Value = val.ToString();	
					}
				}
				// or existing value is element...
				else if (valueElement != null) 
				{
					// if setting null, just remove it
					if (val == null)
					{
						classElement.RemoveChild(valueElement);
					}
					else
					{
						valueElement.InnerText = val.ToString();
					}
				}
				// or neither exists yet, so store the value as an attribute
				else if (val != null)
				{
					classElement.SetAttribute(m_field.Name, val.ToString());
				}
			}
		}

		/// <summary>Retrieve an object by value of a named node or its attribute.
		/// </summary>
		public object get(string nameAddress, object oneArg) 
		{
			return get(nameAddress, new object[] {oneArg});
		}
		
		/// <summary>Retrieve an object by value of a named node or its attribute.
		/// <remarks>Node must exist</remarks>
		/// </summary>
		public object get(string nameAddress) 
		{
			return get(nameAddress, new object[] {});
		}
		
		/// <summary>Retrieve an object by value of a named node or its attribute.
		/// <remarks>Node must exist</remarks>
		/// </summary>
		public virtual object get(string nameAddress, params object[] infoArgs) 
		{
			// we store the value of field as either an attribute or a text element.
			// this function will look for either and return the value
			XmlElement classElement = m_parent.getChildElement(m_field.Name,false);
			if (classElement != null)
			{
				XmlAttribute valueAttrib = classElement.GetAttributeNode(m_field.Name);
				XmlElement valueElement = null;
				
				if (valueAttrib == null)
				{
					valueElement = Cmn.findChildWithName(classElement, m_field.Name);
				}
				
				// either "field" value exists...
				if (valueAttrib != null) 
				{
					try 
					{
						// Attribute text is converted to the type of the field's sample value, and
						// the raw string is returned if that fails. With an Int32 sample, "12"
						// yields 12 and "abc" yields "abc". Element text is always returned as a
						// string.
						return Serialization.deserialize(m_field.SampleValue.GetType().FullName, valueAttrib.Value);
					}
					catch (System.Exception)
					{
                        return valueAttrib.Value;
					}
				}
				// or existing value is element...
				else if (valueElement != null) 
				{
					string txt = valueElement.InnerText;
					return txt;
				}
			}
			
			// nothing there, default
			return m_field.SampleValue;
		}
		
		public virtual Swaf.Container.XmlSerializationSupport SerializationSupport 
		{
			get {return XmlSerializationSupport.Elements;}
		}

		public virtual string Xml
		{
			get {return null;}
		}

		public virtual string getXml(string options) {return null;}

		public virtual bool containsField(string nameAddress) { return false; }

		public System.Collections.IEnumerator GetEnumerator() { return null; }

		/// <summary>Retrieve a child element with a unqiue element name.
		/// </summary>
		protected XmlElement getChildElementWithName(string name, XmlElement node)
		{
			return Cmn.findChildWithName(node, name);
		}
	}
	
	/// <summary>A <see cref="IBizObjCursor"/> over an <see cref="IBizObjList"/>.
	/// </summary>
	public class XmlBizObjCursor : IBizObjCursor, System.ICloneable
	{
		protected IBizObjList m_source;
		/// <summary>
		/// Positions run from -1 (bof) to numElements (eof). Valid elements lie between them.
		/// </summary>
		protected int m_cursorPos;
		
		public XmlBizObjCursor(IBizObjList objs)
		{
			m_source = objs;
			m_cursorPos = 0;
		}

		public IBizObj currentElement
		{
			get 
			{ 
				// Returns null at bof, at eof, or on an empty list instead of throwing.
				if (m_cursorPos >= 0 && m_cursorPos < m_source.numElements)
				{
					return m_source[m_cursorPos];
				}
				
				return null;
			}
		}

		public void deleteCurrent()
		{
			// The position does not move, so the cursor now addresses the following element.
			// Deleting the last one leaves the cursor at eof.
			m_source.removeAt(m_cursorPos);
		}

		public bool eof
		{
			get
			{
				if (numElements == 0)
				{
					return true;
				}
				// eof holds only at exactly numElements. moveNext never goes past it.
				if (m_cursorPos == numElements)
				{
					return true;
				}
				return false;
			}
		}

		public bool bof
		{
			get
			{
				if (numElements == 0)
				{
					return true;
				}
				// movePrevious from the first element reaches -1.
				if (m_cursorPos == -1)
				{
					return true;
				}
				return false;
			}
		}
		
		public void moveTo(int pos)
		{
			// Only the upper bound is checked. Negative positions are accepted and make
			// currentElement return null.
			if (pos < m_source.numElements)
			{
				m_cursorPos = pos;
			}
			else {throw new IndexOutOfRangeException(String.Format("Index {0} is out of range.", pos));}
		}

		public void movePrevious()
		{
			if (m_cursorPos >= 0)
			{
				m_cursorPos--;
			}
		}
		
		public int numElements
		{
			get
			{
				return m_source.numElements;
			}
		}

		public void moveLast()
		{
			m_cursorPos = m_source.numElements - 1;
		}

		public void refresh()
		{
		}

		public void moveFirst()
		{
			m_cursorPos = 0;
		}

		public void moveNext()
		{
			if (m_cursorPos < numElements)
			{
				m_cursorPos++;
			}
		}

		public int currentPosition
		{
			get
			{
				return m_cursorPos;
			}
		}

		public object Clone()
		{
			return null;
		}

		public IBizObjList Source
		{
			get {return m_source;}
		}
	}
}
