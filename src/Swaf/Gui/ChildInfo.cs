/*
 * Holds the settings of one GUI child: the name, location, child definition and template name, all
 * fixed at construction and read-only afterwards. It also holds a bag of extra string values that
 * is read and written through the string indexer. The class is marked serializable, so the
 * Hashtable of extras is serialized along with the four fields.
 */
using System;
using System.Collections;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for ChildInfo.
	/// </summary>
	[Serializable]
	public class ChildInfo
	{
		protected string m_name;
		protected string m_location;
		protected string m_childDefinition;
		protected string m_templateName;
		/// <summary>
		/// Only the string indexer writes to this Hashtable, so every stored value is a string.
		/// That keeps the cast in the getter valid.
		/// </summary>
		protected IDictionary m_extras = new Hashtable();
		public ChildInfo(string name , string location , string childDefinition , string templateName)
		{
			m_name = name;
			m_location = location;
			m_childDefinition = childDefinition;
			m_templateName = templateName;
		}
		public string Name
		{
			get
			{
				return m_name;
			}
		}
		public string Location
		{
			get
			{
				return m_location;
			}
		}
		public string ChildDefinition
		{
			get
			{
				return m_childDefinition;
			}
		}
		public string TemplateName
		{
			get
			{
				return m_templateName;
			}
		}

		/// <summary>
		/// Reading a key that was never set returns null. Setting a key that already exists
		/// replaces its value.
		/// </summary>
		public string this[string key]
		{
			get
			{
				return (string)m_extras[key];
			}
			set
			{
				m_extras[key] = value ;
			}
		}
					
	}
}
