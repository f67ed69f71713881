using System.Xml;

namespace Swaf.Xml
{
	/// <summary>
	/// Elemement tht knows where its element markup is in the document
	/// </summary>
	public class LineInfoXmlElement : XmlElement, IXmlLineInfo
	{
		/// <summary>
		/// Unlike the attribute, null names are passed through unchanged.
		/// </summary>
		internal LineInfoXmlElement(string prefix, string localname, string nsURI, XmlDocument doc) 
			: base (prefix, localname, nsURI, doc)
		{}
		//interface IXmlLineInfo
		public void SetLineInfo(int linenum, int linepos) 
		{
			lineNumber = linenum;
			linePosition = linepos;
		}
		public int LineNumber
		{
			get { return lineNumber; }
		}
		public int LinePosition
		{
			get {return linePosition; }
		}
		/// <summary>
		/// Line number 0, the default until SetLineInfo runs, means no position is known.
		/// </summary>
		public bool HasLineInfo()
		{
			return lineNumber>0;
		}

		private int lineNumber;
		private int linePosition;
	}
}
