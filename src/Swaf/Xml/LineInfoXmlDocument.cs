/*
 * Loads an XML file into a document whose elements and attributes record their line and position.
 * Load opens an XmlTextReader, moves to the root element and calls loadElement. loadElement builds
 * the element and its attributes, then recurses into child elements until it reaches the matching
 * end tag. Any error is rethrown as BaseException naming the file and, when the reader exists, the
 * current line.
 */
using System;
using System.Xml ;

namespace Swaf.Xml
{
	/// <summary>
	/// XmlDocument version that knows to create nodes that implement IXmlLineInfo
	/// </summary>
	public class LineInfoXmlDocument : System.Xml.XmlDocument
	{
		public override XmlElement CreateElement(string prefix, string localname, string nsURI)
		{
			return new LineInfoXmlElement(prefix, localname, nsURI, this);
		}

		public override void Load(string filename)
		{
			XmlTextReader reader = null ;
			try
			{
				reader = new XmlTextReader (filename) ;
				// With no resolver, external references in the file, such as DTDs, are not
				// fetched.
				reader.XmlResolver = null;
				// Skips the declaration, comments and whitespace before the root, so the reader
				// stands on the first element.
				reader.MoveToContent ();
				AppendChild (loadElement (reader));
			}
			catch (Exception e1)
			{
				string msg = "";
				if (reader != null)
					msg = string.Format ("Error processing configuration file {0} on Line {1}.", filename, reader.LineNumber);
				else
					msg = string.Format ("Error processing configuration file {0}", filename);
				throw new Swaf.BaseException (msg, e1);
			}
			finally
			{
				if (reader != null)
					reader.Close ();
			}
		}

		protected LineInfoXmlElement loadElement (XmlTextReader reader)
		{
			LineInfoXmlElement n = new LineInfoXmlElement(reader.Prefix, reader.LocalName, reader.NamespaceURI, this);
			n.SetLineInfo(reader.LineNumber, reader.LinePosition);
			// Each attribute is read by index. MoveToElement afterwards puts the reader back on
			// the element, so IsEmptyElement and Read work from the element rather than from its
			// last attribute.
			int count = reader.AttributeCount;
			if (count > 0) 
			{
				for (int i = 0; i < count; i++) 
				{
					reader.MoveToAttribute (i);
					LineInfoXmlAttribute attr = new LineInfoXmlAttribute(reader.Prefix, reader.LocalName, reader.NamespaceURI, this);
					attr.setLineInfo(reader.LineNumber, reader.LinePosition);
					attr.Value = reader.Value;
					n.Attributes.Append(attr);
				}
				reader.MoveToElement ();
			}
			// An empty element like <a/> has no end tag, so it returns at once instead of reading
			// on into the parent's content.
			if (!reader.IsEmptyElement) 
			{
				while (reader.Read ()) 
				{
					switch (reader.NodeType) 
					{
						case XmlNodeType.Element:
							n.AppendChild (loadElement (reader));
							break;
						case XmlNodeType.Text:
							n.AppendChild (CreateTextNode (reader.Value));
							break;
						case XmlNodeType.CDATA:
							n.AppendChild (CreateCDataSection (reader.Value));
							break;
						case XmlNodeType.ProcessingInstruction:
							// Processing instructions are written to the console and not added to
							// the tree; node types not listed, such as comments, are dropped.
							Console.Write ("<?{0} {1}?>", reader.Name, reader.Value);
							break;
						case XmlNodeType.EntityReference:
							n.AppendChild (CreateEntityReference (reader.Name));
							break;
						// The end tag of this element ends the loop and returns control to the
						// parent's loop.
						case XmlNodeType.EndElement:
							return n;
						case XmlNodeType.SignificantWhitespace:
							// Whitespace nodes are kept only when PreserveWhitespace is set.
							if (PreserveWhitespace)
								n.AppendChild (CreateSignificantWhitespace(reader.Value));
							break;
						case XmlNodeType.Whitespace:
							if (PreserveWhitespace)
								n.AppendChild (CreateWhitespace(reader.Value));
							break;
			    
					}
				}
			}
			return n;
		}
	}
}
