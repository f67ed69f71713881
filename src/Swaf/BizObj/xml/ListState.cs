/*
 * Holds the XML nodes an XPath selects under a base element and hands them out by position through
 * a single enumerator. The base element is either given directly or looked up by name on a parent
 * each time it is needed. refresh reselects the nodes and rewinds the cursor; the indexer moves
 * forward from the last position and rewinds only for an earlier one.
 */
using System;

namespace Swaf.BizObj.xml
{
	[Serializable]
	public class ListState
	{
		private string								m_xpath;
		private System.Xml.XmlNodeList				m_nodeList;
		private System.Collections.IEnumerator		m_cursor;
		private int									m_cursorPos;
		private bool									m_insertIntoBase;
		private System.Xml.XmlElement					m_baseEl;
		private string								m_name;
		private IXmlNodeParent	m_parent;

		public ListState(string name, IXmlNodeParent parent, string xpath)
			: this(null, xpath, true)
		{
			m_name = name;
			m_parent = parent;
			// Runs refresh again because the chained constructor ran it before m_name and m_parent
			// were set, when BaseEl was still null.
			refresh();
		}
		public ListState(System.Xml.XmlElement baseEl, string xpath)
			: this(baseEl, xpath, false)
		{
		}

		public ListState(System.Xml.XmlElement baseEl, string xpath, bool insertIntoBase)
		{
			m_baseEl = baseEl;
			m_xpath = xpath;
			m_insertIntoBase = insertIntoBase;
			refresh();
		}

		public virtual void refresh()
		{
			if(BaseEl != null) 
				if(m_xpath == "~") 
					m_nodeList = BaseEl.ChildNodes;
				else
					m_nodeList = BaseEl.SelectNodes(m_xpath);

			// With no base element the old node list, or null, is kept and the cursor is left as
			// it was.
			if(m_nodeList != null)
			{
				m_cursor = m_nodeList.GetEnumerator();
				m_cursorPos = 0;
			}

		}

		public virtual string objNodeName()
		{
			string objName = "";

			// strip off qualifiers
			int curPos;
			if((curPos = m_xpath.LastIndexOf('/')) == -1)
				objName = m_xpath;
			else
				objName = m_xpath.Substring(curPos+1);

			if((curPos = objName.IndexOf('[')) != -1) // strip [] qualifiers
				objName = objName.Substring(0, curPos);

			// For "orders/item[@id=1]" the name is "item"; wildcard or relative steps such as "*"
			// give "" because no single element name applies.
			if(objName.IndexOfAny(new char[] {'*', '.', '~'}) != -1) // catch anything
				return "";

			return objName;
		}
		public virtual System.Xml.XmlElement this[int pos]
		{
			get
			{
				// Position n means n MoveNext calls after a reset, so position 1 is the first
				// node.
				if(m_cursorPos  > pos)
				{
					m_cursor.Reset();
					m_cursorPos = 0;
				}

				while(m_cursorPos < pos)
				{
					m_cursor.MoveNext();
					m_cursorPos++;
				}

				return (System.Xml.XmlElement) m_cursor.Current;
			}
		}

		public virtual System.Xml.XmlNodeList list
		{
			get
			{
				return m_nodeList;
			}
		}

		public virtual bool InsertIntoBase
		{
			get
			{
				return m_insertIntoBase;
			}
		}

		/// <summary>
		/// Differs from BaseEl only in passing true to getChildElement when the element comes from
		/// the parent.
		/// </summary>
		public virtual System.Xml.XmlElement getForceBaseEl()
		{
			if(m_baseEl != null)
				return m_baseEl;
			if(m_parent != null)
				return m_parent.getChildElement(m_name, true);
			else
				return null;
		}

		public virtual System.Xml.XmlElement BaseEl
		{
			get
			{
				if(m_baseEl != null)
					return m_baseEl;
				if(m_parent != null)
					return m_parent.getChildElement(m_name, false);
				else
					return null;
			}
		}
	}
}
