using System;
using System.Collections;
using System.Xml;


namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for MultiCallInfo.
	/// </summary>
	public class MultiCallInfo
	{
		#region Protected.Fields

		// $Ignore: Field assigned from a parameter immediately and exposed via property
		protected ICollection m_ruleParams;

		#endregion Protected.Fields

		public MultiCallInfo(ICollection ruleParams)
		{
			// $Ignore: Field assigned from a parameter immediately and exposed via property
			m_ruleParams = ruleParams;
		}

		public MultiCallInfo(string serializedInfo)
		{
			ArrayList list = new ArrayList();

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(serializedInfo);

			// de-serialize each item in the list
			foreach(XmlElement el in xmlDoc.DocumentElement.ChildNodes)
			{
				list.Add(Swaf.Serialization.deserialize(el.GetAttribute("type"), el.InnerText));				
			}

			m_ruleParams = list;
		}

		public ICollection RuleParams
		{
			get { return m_ruleParams; }
		}

		public override String ToString()
		{
			System.IO.StringWriter sw = new System.IO.StringWriter();
			XmlTextWriter xtw = new XmlTextWriter(sw);

			xtw.WriteStartElement("Elements");

			// serialize each item in the list
			foreach(object theParam in m_ruleParams)
			{
				xtw.WriteStartElement("Element");
				Swaf.Serialization.SerializationInfo ser = Swaf.Serialization.serialize(theParam);
				xtw.WriteAttributeString("type", ser.TypeName);				
				xtw.WriteString(ser.SerialObject);
				xtw.WriteEndElement();
			}

			xtw.WriteEndElement();

			xtw.Close();
			return sw.ToString();
		}
	}
}
