/*
 * Describes one business object field for BizObjDef.create to register, built either from
 * arguments or from a Field XML element; extra XML attributes become DecoratorDef entries.
 */
using System.Collections;
using System.Xml;

namespace Swaf.BizObj
{
	[System.Serializable]
	public class FieldDefInfo : Swaf.BizObj.IFieldDef
	{
		private string m_bizObjType;
		private string m_name;
		public string type;
		public string validators;
		public string aggregate;
		public string defaultValue;
		private bool m_processed = false;
		public IList m_decorators = new ArrayList();

		public FieldDefInfo(string BizObjType, string Name, string Type, string Validators, string Aggregate, string DefaultValue)
		{
			m_bizObjType = BizObjType;
			m_name = Name;
			type = Type;
			validators = Validators;
			aggregate = Aggregate;
			defaultValue = DefaultValue;
		}

		public FieldDefInfo(string BizObjType, XmlElement configInfo)
		{
			m_bizObjType = BizObjType;
			m_name = configInfo.GetAttribute("name");
			type = configInfo.GetAttribute("type");

			defaultValue = null;
			// A NULL element anywhere under the field makes the default null; otherwise the
			// element's text, possibly empty, is the default.
			if (configInfo.GetElementsByTagName("NULL").Count == 0)
			{
				defaultValue = configInfo.InnerText;
				if (defaultValue == null)
					defaultValue = "";
			}

			validators = configInfo.GetAttribute("validator");
			aggregate = configInfo.GetAttribute("aggregate");
			// A missing aggregate attribute reads as empty and is stored as "true".
			if (aggregate.Equals(string.Empty))
				aggregate = "true";

			// Every attribute except name, type, validator and aggregate is kept as a decorator,
			// in attribute order; e.g. format="short" becomes DecoratorDef("format", "short").
			foreach (XmlAttribute decoratorAttr in configInfo.Attributes)
			{
				if (decoratorAttr.Name.Equals("name") == true || decoratorAttr.Name.Equals("type") == true || decoratorAttr.Name.Equals("validator") == true || decoratorAttr.Name.Equals("aggregate") == true)
					continue;

				m_decorators.Add(new DecoratorDef(decoratorAttr.Name, decoratorAttr.InnerText));
			}
		}

		#region IFieldDef Members

		public bool processed
		{
			get
			{
				return m_processed;
			}
			set
			{
				m_processed = value;
			}
		}

		public string bizObjType
		{
			get
			{
				return m_bizObjType;
			}
		}

		public string name
		{
			get
			{
				return m_name;
			}
		}

		public IList decorators
		{
			get
			{
				return m_decorators;
			}
		}

		/// <summary>
		/// Appends to the same list that the decorators property returns.
		/// </summary>
		public void addDecorator(string name, string value)
		{
			decorators.Add(new DecoratorDef(name, value));
		}

		#endregion
	}
}
