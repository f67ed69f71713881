using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using Swaf.Container;

namespace eCom
{
	/// <summary>
	/// A text made of items kept by name, as an order item's description ("discount", "codedDiscount",
	/// "userForm-id", "newUser"): get("description.replaceItem", name, text) sets an item, get("description.removeItem", name)
	/// drops it, get("description") gives the whole text. Each item is written after its name in an html comment,
	/// "&lt;!--discount--&gt;Bulk applied for savings of 1.90&lt;br /&gt;", so the text read back from the database gives the items again.
	/// </summary>
	[Serializable]
	public class KeyedText : INameAddressSupport, ICloneable
	{
		protected const string Separator = "<br />";
		protected OrderedDictionary m_items = new OrderedDictionary();

		public KeyedText()
		{
		}

		public KeyedText(string text)
		{
			foreach (string item in text.Split(new string[] { "<!--" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int end = item.IndexOf("-->");
				m_items[item.Substring(0, end)] = item.Substring(end + 3, item.Length - end - 3 - Separator.Length);
			}
		}

		public object get(string name)
		{
			return get(name, new object[0]);
		}

		public object get(string name, object oneArg)
		{
			return get(name, new object[] { oneArg });
		}

		public object get(string name, params object[] p)
		{
			if (name == "replaceItem")
				m_items[p[0]] = p[1];
			else if (name == "removeItem")
				m_items.Remove(p[0]);
			return ToString();
		}

		public void put(string name, object newValue)
		{
			m_items[name] = newValue;
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			put(nameAddress, val);
		}

		public override string ToString()
		{
			StringBuilder text = new StringBuilder();
			foreach (DictionaryEntry item in m_items)
				text.Append("<!--").Append(item.Key).Append("-->").Append(item.Value).Append(Separator);
			return text.ToString();
		}

		public object Clone()
		{
			return new KeyedText(ToString());
		}

		public bool isGetOnly { get { return false; } }
		public XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.AsAttribute; } }
		public string Xml { get { return ToString(); } }
		public string getXml(string options) { return Xml; }
		public bool containsField(string nameAddress) { return m_items.Contains(nameAddress); }
		public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
	}
}
