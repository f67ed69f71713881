/*
 * Describes one scripted business object method for BizObjDef.create to register with its
 * language, code and parameter list, built from arguments or from a Method XML element.
 */
using System.Collections;
using System.Xml;

namespace Swaf.BizObj
{
	[System.Serializable]
	public class MethodDef : Swaf.BizObj.IFieldDef
	{
		private string m_bizObjType;
		private string m_name;
		public string language;
		public string scriptCode;
		public string parameters;
		private bool m_processed = false;
		private IList m_decorators = new ArrayList();


		public MethodDef(string BizObjType, string Name, string lang, string code, string parms)
		{
			m_bizObjType = BizObjType;
			m_name = Name;
			language = lang;
			scriptCode = code;
			parameters = parms;
		}

		public MethodDef(string BizObjType, XmlElement configInfo)
		{
			m_bizObjType = BizObjType;
			m_name = configInfo.GetAttribute("name");
			// Uses the empty namespace URI; a missing attribute yields an empty string.
			this.parameters = configInfo.GetAttribute("parameters", "");
			this.language = configInfo.GetAttribute("language");
			// No language attribute means "jscript".
			if (this.language.Length == 0)
				this.language = "jscript";
			this.scriptCode = configInfo.InnerText;
			// A body that still starts with the CDATA opener is unwrapped by cutting 9 characters
			// for "<![CDATA[" and 12 in all, counting the 3 of "]]>"; e.g. "<![CDATA[x=1]]>" (15
			// characters) gives "x=1".
			if (this.scriptCode.StartsWith("<![CDATA[") == true)
				this.scriptCode = scriptCode.Substring(9, scriptCode.Length - 12);

			// Every attribute except name, parameters and language is kept as a decorator.
			foreach (XmlAttribute decoratorAttr in configInfo.Attributes)
			{
				if (decoratorAttr.Name.Equals("name") == true || decoratorAttr.Name.Equals("parameters") == true || decoratorAttr.Name.Equals("language") == true)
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

		public void addDecorator(string name, string value)
		{
			decorators.Add(new DecoratorDef(name, value));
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

		#endregion
	}
}
