/*
 * Holds a named value that may still be serialized text and applies it to the same-named property
 * of any object through reflection. A value read from XML stays serialized until callSet learns
 * the target property's type, deserializes it once and keeps the result.
 */
namespace Swaf
{
	using System;
    using System.Reflection;
    using System.Xml;
	
	/// <summary>
	/// This class defines a named property whose value may be held in serialized form
	/// </summary>
	public class BaseProperty : IProperty
	{
        protected string m_name = "";
        protected object m_val = "";
        protected bool m_isSerialized = false;
        protected String m_type = "";
        protected bool m_ignoreExceptions = false;

		public BaseProperty()
		{
		}

        public BaseProperty(String name, object val, bool isSerialized, bool ignoreExceptions)
        {
            m_name = name;
            m_val = val;
            m_isSerialized = isSerialized;
            // A non-serialized val must be non-null, because its runtime type name is recorded
            // here.
            if (!m_isSerialized)
                m_type = val.GetType().Name;
            m_ignoreExceptions = ignoreExceptions;
        }

        public BaseProperty(XmlElement node, bool ignoreExceptions)
        {
            m_name = node.GetAttribute("name");
            // The element's inner XML is kept as serialized text, and its type is only found in
            // callSet.
            m_val = node.InnerXml;
            m_isSerialized = true;
            m_ignoreExceptions = ignoreExceptions;
        }

		public bool ignoreExceptions
		{
			get { return m_ignoreExceptions; }
			set { m_ignoreExceptions = value; }
		}

        public bool isSerialized
        {
            get { return m_isSerialized; }
            set { m_isSerialized = value; }
        }

        public object val
        {
            get { return m_val; }
            set { m_val = value; }
        }

        public string name
        {
            get { return m_name; }
            set { m_name = value; }
        }


		public void callSet(object onThis)
		{
            try
            {
                Type type = onThis.GetType();
                PropertyInfo p = type.GetProperty(m_name);
                // If no property has this name, p is null, so this access throws and is reported
                // through the catch below.
                if (p.CanWrite)
                {
                    if (m_isSerialized)
                    {
                        m_type = p.PropertyType.Name;
                        // Only these two types are passed by short name, and every other type goes
                        // by its full name.
                        if (!m_type.Equals("IBizObj") && !m_type.Equals("IBizObjList"))
                            m_type = p.PropertyType.FullName;
                        m_val = Serialization.deserialize(m_type, (string)m_val);
                        // Clearing the flag keeps the deserialized object, so a later call skips
                        // deserialization.
                        m_isSerialized = false;
                    }
                    Cmn.callPropertySet(onThis, m_name, m_val);
                }
                else if (!m_ignoreExceptions)
                {
                    throw new InvalidPropertyException(String.Format("Unable to set property {0} to value {1}", m_name, m_val == null ? "null" : m_val.ToString()));
                }
            }
            catch (Exception e)
            {
                // Every failure in the try ends here, including the exception thrown above, and is
                // rethrown with the cause. So ignoreExceptions only silences the read-only case.
                throw new InvalidPropertyException(String.Format("Unable to set property {0} to value {1}", m_name, m_val == null ? "null" : m_val.ToString()), e);
            }
		}
	}
}
