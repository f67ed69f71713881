/*
 * Holds one named configuration value and applies it to a same-named public property of an object
 * by reflection. Values read from XML keep their inner XML text and stay marked serialized until
 * callSet converts them to the target property's type, after which the converted object is reused.
 */
using System;
using System.Xml;
using System.Reflection;
namespace Swaf
{
	
	/// <summary> Class is used to hold properties initialized in config files.
	/// 
	/// </summary>
	public class BaseProperty : IProperty
	{
		protected bool	m_isSerialized;
		protected bool	m_ignoreExceptions;

		protected string m_name = "";
		protected object m_val = "";
		protected string m_type = "";		//needed when object is serialized

		public BaseProperty()
		{
		}

		public BaseProperty(string name, object val, bool isSerialized, bool ignoreExceptions)
		{
			m_name				= name;
			m_val				= val;
			m_isSerialized		= isSerialized;
			// Only values that are not serialized record a type name here, e.g. "Int32" for 5.
			if (!m_isSerialized)
				m_type		= val.GetType().Name;
			m_ignoreExceptions	= ignoreExceptions;
		}

		public BaseProperty(XmlElement node, bool ignoreExceptions)
		{
			m_name				= node.GetAttribute("name");
			m_val				= node.InnerXml;
			m_isSerialized		= true;
			m_ignoreExceptions	= ignoreExceptions;
		}

		public bool ignoreExceptions
		{
			get
			{
				return m_ignoreExceptions;
			}

			set
			{
				m_ignoreExceptions = value;
			}
		}

		public bool isSerialized
		{
			get
			{
				return m_isSerialized;
			}

			set
			{
				m_isSerialized = value;
			}
		}

		public object val
		{
			get
			{
				return m_val;
			}

			set
			{
				m_val = value;
			}
		}

		public string name
		{
			get
			{
				return m_name;
			}

			set
			{
				m_name = value;
			}
		}

		/// <summary>
		/// Fails with InvalidPropertyException wrapping the cause when no public property is named
		/// m_name, when conversion or setting fails, or when the property is read-only and
		/// ignoreExceptions is false; with it true, a read-only property is skipped silently.
		/// </summary>
		public void callSet(object onThis)
		{
			try
			{
				Type		type	= onThis.GetType();
				PropertyInfo info	= type.GetProperty(m_name);
				if (info.CanWrite)
				{
					if (m_isSerialized)
					{
						// IBizObj and IBizObjList go to deserialize by short name, other types by
						// full name such as "System.Int32".
						m_type = info.PropertyType.Name;
						if (!m_type.Equals("IBizObj") && !m_type.Equals("IBizObjList"))
							m_type = info.PropertyType.FullName;
						m_val = Swaf.Serialization.deserialize(m_type, (string)m_val);
						m_isSerialized = false;
					}
					Cmn.callPropertySet(onThis, m_name, m_val);
				}
				else if (!m_ignoreExceptions)	
					throw new InvalidPropertyException(String.Format("Unable to set property {0} to value {1}", m_name, (m_val == null)? "null" : m_val.ToString()));
			}
			catch (Exception e)
			{
				throw new InvalidPropertyException(String.Format("Unable to set property {0} to value {1}", m_name, (m_val == null)? "null" : m_val.ToString()), e); 
			}
		}
	}
}
