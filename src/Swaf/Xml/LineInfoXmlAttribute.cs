/*
 * XML attribute that stores the line and position where it was read, as set by the loader through
 * setLineInfo.
 */
using System;
using System.Xml;

namespace Swaf.Xml
{
	/// <summary>
	/// Attribute that knows where in the file it is located
	/// </summary>
	public class LineInfoXmlAttribute : XmlAttribute, IXmlLineInfo
	{
		/// <summary>
		/// A null prefix, name or namespace is turned into an empty string before reaching the
		/// XmlAttribute base.
		/// </summary>
		internal LineInfoXmlAttribute(string prefix, string localName, string namespaceURI, XmlDocument doc)
			: base((prefix == null ? "" : prefix), (localName == null ? "" : localName), (namespaceURI == null ? "" : namespaceURI), doc)
		{}
		internal void setLineInfo(int lineNum, int linePos)
		{
			m_lineNum = lineNum;
			m_linePos = linePos;
		}
		public int LineNumber
		{ get { return m_lineNum; } }
		public int LinePosition
		{ get { return m_linePos; } }
		/// <summary>
		/// Reader line numbers start at 1, so 0 means setLineInfo was never called.
		/// </summary>
		public bool HasLineInfo()
		{ return m_lineNum > 0; }
		protected int m_lineNum;
		protected int m_linePos;
	}
}
