/*
 * Holds one decimal and formats it on demand. get treats its name argument as a .NET numeric
 * format string: it expands two shortcuts, resolves the string through the application's resource
 * manager and applies the current culture. put parses a decimal or a string into the value.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Swaf.Container
{
	public class DecimalFormattingNode : Swaf.Container.INameAddressSupport
	{
		protected decimal m_innerVal;

		public DecimalFormattingNode()
		{
		}
		public DecimalFormattingNode(decimal d)
		{
			m_innerVal = d;
		}
		public DecimalFormattingNode(DecimalFormattingNode c)
		{
			m_innerVal = c.m_innerVal;
		}
		public DecimalFormattingNode(string v)
		{
			this.put("",v);
		}
		#region INameAddressSupport Members

		public object get(string name)
		{
			// A null name returns the raw decimal, an empty name returns the node itself, and any
			// other name is used as a format.
			if(name==null)
				return m_innerVal;

			if(name.Length == 0)
				return this;

			// Shortcut names are matched case-insensitively, so "CmpCur" also expands.
			if(string.Compare(name,"cmpcur",true)==0)
				name = "$CmpSetting(priceCurrencyPrefix)$#,###,##0.00";
			else if(string.Compare(name,"scmpcur",true)==0)
				name = "$CmpSetting(priceCurrencyPrefix)$#,###,###.##";
			
			string culture = ((INameAddressSupport)Swaf.Application.currentApp.resMgr.CurrentCulture).get("dotNetBaseCulture").ToString();

			// Falls back to the built-in culture's setting when the current culture's setting is
			// empty.
			if(Swaf.Cmn.IsEmpty(culture))
				culture = ((INameAddressSupport)Swaf.Application.currentApp.resMgr.BuiltInCulture).get("dotNetBaseCulture").ToString();

			if(culture=="ko")
				culture = "ko-KR";

			CultureInfo ci = new CultureInfo(culture,false);
			
			// A neutral culture is dropped, so the value is formatted with the thread's current
			// culture instead.
			if(ci.IsNeutralCulture)
				ci = null;

			name = Swaf.Application.globalApp.resMgr.resolve(name);

			// If the resolved format is "#,###,##0.00", the value 1234.5 under en-US gives
			// "1,234.50".
			if(ci!=null)
				return m_innerVal.ToString(name,ci);
			else
				return m_innerVal.ToString(name);
		}

		public object get(string name, object oneArg)
		{
			// we have no parameterized features.
			return this.get(name);
		}

		public object get(string name, params object[] p)
		{
			// we have no parameterized features.
			return this.get(name);
		}

		public void put(string name, object newValue)
		{
			// Input that Swaf.Cmn.IsEmpty reports as empty sets the value to zero instead of
			// failing.
			if(Swaf.Cmn.IsEmpty(newValue))
			{
				this.m_innerVal = 0;
			}
			else if(newValue is decimal)
			{
				this.m_innerVal = (decimal)newValue;
			}
			else
			{
				string s = newValue.ToString();
				// Removes every character except digits, '.', '-' and '|', so "$1,234.50" parses
				// as 1234.50; Parse then uses the invariant culture.
				s = System.Text.RegularExpressions.Regex.Replace(s, @"[^\d|\.|-]", "");
				// Input with no digits left, such as "abc", becomes an empty string, and Parse
				// then throws FormatException.
				this.m_innerVal = Decimal.Parse(s, CultureInfo.InvariantCulture);
			}
		}
		
		public void put(string nameAddress, object val, object extraInfo)
		{
			// we have no extra info
			this.put(nameAddress,val);
		}

		public bool isGetOnly
		{
			get
			{
				return false;
			}
		}
		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.AsAttribute;
			}
		}
		public string Xml
		{
			get
			{	
				return "";
						
			}
		}

		public string getXml(string options)
		{
			return this.Xml;
		}

		public bool containsField(string nameAddress)
		{
			// always contains the stuff I need it to.
			return true;
		}
		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
