using System;
using System.IO;
using System.Collections;
using System.Web.UI;
using System.Text.RegularExpressions;
using System.Text;
using Swaf.Container;
using Swaf.BizObj;
using System.Collections.Generic;

namespace Swaf.Gui.AspNet2 {
	/// <summary>
	/// HtmlControlHelper is a class that content aware controls can use to parse the html
	/// they render. The html is read character by character and split into page contents:
	/// plain html, &lt;%HtmlBlock ... &lt;%EndHtmlBlock blocks, &lt;%JumpToHtmlBlock references,
	/// &lt;%Conditional ... &lt;%EndConditional blocks, &lt;%= and &lt;%!= method calls and
	/// server controls (elements starting with a declared tag prefix or marked runat="server").<br>
	/// 
	/// &lt;%@ Register directives declare additional tag prefixes, any other &lt;%@ directive
	/// is skipped.
	/// </summary>
	public class HtmlControlHelper {
		/// <summary>
		/// initialize the HtmlControlHtml
		/// </summary>
		/// <param name="page">IHtmlContolHost owner page</param>
		/// <param name="parent">IHtmlControlHost parent of the instance</param>
		public HtmlControlHelper(Page page, IHtmlControlHost parent) {
			m_page = page;
			m_parent = parent;

			// The asp prefix is checked first and carries no directive text, so
			// getServerControlTagPrefix only gathers the Register directives that are read later.
			m_tagPrefixes.Add(new string[] { "asp", "" });
		}

		// the owner Page
		protected Page m_page;
		/// <summary>
		/// get the owner Page
		/// </summary>
		public Page Page {
			get {
				return m_page;
			}
		}

		// the parents of this instance (could be null)
		protected IHtmlControlHost m_parent;
		/// <summary>
		/// get the parent
		/// </summary>
		public IHtmlControlHost Parent {
			get {
				return m_parent;
			}
		}

		// regex to search for id
		protected static Regex s_contentIdRegex = 
			new Regex("\\s+id\\s*=\\s*\"([^\"]*)\".*", RegexOptions.IgnoreCase);
		// regex to search for the starting tag
		protected static Regex s_tagPrefixRegex = 
			new Regex("\\s+tagprefix\\s*=\\s*\"([^\"]*)\".*", RegexOptions.IgnoreCase);

		// list of tag prefixes available 
		private System.Collections.IList m_tagPrefixes = new ArrayList();

		/// <summary>
		/// process contents of the html to allow the user to define controls
		/// </summary>
		/// <param name="pageContent">the parent page content</param>
		/// <param name="r">a TextReader to read the html contents from or a StringReader</param>
		/// <param name="endTag">if this processing is being done for a control's template the end tag
		/// that defines the end of the control's template</param>
		/// <returns>the html that was not handed to a page content</returns>
		public string processContent(IHtmlControlParentContent pageContent, TextReader r, string endTag) {
			StringBuilder currentContent = new StringBuilder(2000);

            // read all the contents
			char c;
            // Read returns -1 at end of input, which the char cast turns into char.MaxValue, so
            // that value marks the end of the stream.
            while ((c = (char)r.Read()) != char.MaxValue) {
                if (c == '<') {
                    string tag = getElement(r);

					if (tag.StartsWith("<%@ Register")) {
						Match m = s_tagPrefixRegex.Match(tag);
						string prefix = "";
						if (m.Success)
							prefix = m.Groups[1].Value;
						// Each entry pairs a prefix with the full directive text; a Register
						// without tagprefix adds an empty prefix, which matches any element in the
						// loop below.
						m_tagPrefixes.Add(new string[] { prefix, tag });
					} else if (tag.StartsWith("<%HtmlBlock")) {
						if (pageContent != null) {
							SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
							currentContent = new StringBuilder(2000);
							pageContent.addContent(sc);
							HtmlBlockContent hc = new HtmlBlockContent(this, tag, 
								pageContent is HtmlBlockContent ? (HtmlBlockContent) pageContent : null);
							// The nested block takes over the reader until its end marker, so
							// parsing resumes here after that marker.
							processContent(hc, r, "<%EndHtmlBlock");
							pageContent.addContent(hc);
						} else
							currentContent.Append(tag);
						
					} else if (tag.StartsWith("<%JumpToHtmlBlock")) {
						// As with HtmlBlock and Conditional, a jump inside a control's inner
						// text is kept as text.
						if (pageContent != null) {
							SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
							pageContent.addContent(sc);
							currentContent = new StringBuilder(2000);
							JumpToHtmlBlockContent jh = new JumpToHtmlBlockContent(this, tag);
							pageContent.addContent(jh);
						} else
							currentContent.Append(tag);
					} else if (tag.StartsWith("<%Conditional")) {
						if (pageContent != null) {
							SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
							currentContent = new StringBuilder(2000);
							pageContent.addContent(sc);
							ConditionalContent hc = new ConditionalContent(this, tag,
								pageContent is HtmlBlockContent ? (HtmlBlockContent) pageContent : null);
							processContent(hc, r, "<%EndConditional");
							pageContent.addContent(hc);
						} else
							currentContent.Append(tag);
						
					} else if (pageContent != null && tag.Contains("<%=")) {
						// we have a method call
						SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
						pageContent.addContent(sc);
						currentContent = new StringBuilder(2000);
						int pos = tag.IndexOf("<%=");
						MethodCallPageContent m = null;
						if (pos == 0) {
							// starts with a method, work it
							m = new MethodCallPageContent(this, tag);
							pageContent.addContent(m);
						} else {
							// When the element holds text before the method call, e.g. "<a
							// href='<%=x%>'>", only "<a href='" and "<%=x%>" are added; the rest
							// of the tag after "%>" is not added.
							int pos2 = tag.IndexOf("%>", pos);
							sc = new SimpleHtmlPageContent(tag.Substring(0, pos));
							pageContent.addContent(sc);
							m = new MethodCallPageContent(this, tag.Substring(pos, pos2 - pos + 2));
							pageContent.addContent(m);
						}
					} else if (pageContent != null && tag.Contains("<%!=")) {
						// we have a method call
						SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
						pageContent.addContent(sc);
						currentContent = new StringBuilder(2000);
						int pos = tag.IndexOf("<%!=");
						MethodCallPageContent m = null;
						if (pos == 0) {
							// starts with a method, work it
							m = new MethodCallPageContent(this, tag);
							pageContent.addContent(m);
						} else {
							int pos2 = tag.IndexOf("%>", pos);
							sc = new SimpleHtmlPageContent(tag.Substring(0, pos));
							pageContent.addContent(sc);
							m = new MethodCallPageContent(this, tag.Substring(pos, pos2 - pos + 2));
							pageContent.addContent(m);
						}
					} else if (tag.StartsWith("<%@"))
						continue;
					else {
						bool handled = false;
						// look up if the element starts with any of the declared tag prefixes
						foreach (string[] tagPrefix in m_tagPrefixes) {
							// The prefix is compared right after '<', so the prefix "asp" also
							// matches "<aspx..." or any name starting with those letters. The
							// first matching entry wins.
							if (tag.Length > tagPrefix[0].Length && 
								tag.Substring(1, tagPrefix[0].Length) == tagPrefix[0]) {
								// we have a control
								if (pageContent != null) {
									SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
									currentContent = new StringBuilder(2000);
									pageContent.addContent(sc);
									string preTag = tag;
									// A tag that is not self closing pulls in everything up to its
									// closing tag, read with a null parent so the inner text comes
									// back as a string. The element name runs up to the first
									// space, so "<x:Foo/>" with no space would make Substring
									// fail.
									tag = tag.EndsWith("/>") ? tag : tag + processContent(null, r, "</" + preTag.Substring(1, preTag.IndexOf(' ') - 1));
									int pos, len;
									// pos and len locate the id value, so the tag is split into
									// the text before the id, the id and the text after it. A tag
									// without an id yields -1 for both.
									string id = parseId(tag, out pos, out len);
									pageContent.addContent(new ServerControlPageContent(new string[] {
										getServerControlTagPrefix(), pos < 0 ? tag : tag.Substring(0, pos), pos < 0 ? "" : id, pos < 0 ? "" : tag.Substring(pos + len) }));
								} else
									currentContent.Append(tag);

								handled = true;
								break;
							}
						}
						// check for server control not in these tag prefixes
						if (!handled && tag.Contains("runat=\"server")) {
							if (pageContent != null) {
								SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
								currentContent = new StringBuilder(2000);
								pageContent.addContent(sc);
								string preTag = tag;
								tag = tag.EndsWith("/>") ? tag : tag + processContent(null, r, "</" + preTag.Substring(1, preTag.IndexOf(' ') - 1));
                                int pos, len;
                                string id = parseId(tag, out pos, out len);
								pageContent.addContent(new ServerControlPageContent(new string[] {
									getServerControlTagPrefix(), pos < 0 ? tag : tag.Substring(0, pos), pos < 0 ? "" : id, pos < 0 ? "" : tag.Substring(pos + len) }));
							} else
								currentContent.Append(tag);
						} else if (!handled && endTag != null && tag.StartsWith(endTag)) {
							// end of control encountered so we tag along
							if (pageContent != null) {
								SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
								currentContent = new StringBuilder(2000);
								pageContent.addContent(sc);
							} else
								currentContent.Append(tag);

							// Leaving on the end tag makes the caller continue reading just past
							// it. With a null pageContent the end tag stays in the returned text,
							// so a closing element keeps its own end tag.
							break;
						} else
							currentContent.Append(tag);
					}
            	} else
					currentContent.Append(c);
			}

			if (pageContent != null) {
				SimpleHtmlPageContent sc = new SimpleHtmlPageContent(currentContent.ToString());
				currentContent = new StringBuilder();
				pageContent.addContent(sc);
			}

			// With a parent content the buffer has just been handed over and reset, so an empty
			// string comes back; only null-parent calls return text.
			return currentContent.ToString();
		}

		/// <summary>
		/// get the registration directives of all the declared tag prefixes, 
		/// appended one after the other.
		/// </summary>
		/// <returns>a tag prefix to use to load the control</returns>
		protected string getServerControlTagPrefix() {
			StringBuilder sb = new StringBuilder(512);
            foreach (string[] tagPrefix in m_tagPrefixes)
                sb.Append(tagPrefix[1]);
			return sb.ToString();
		}

		/// <summary>
		/// parse out the id of a control definition
		/// </summary>
		/// <param name="content">the html control definition</param>
		/// <returns>the control id</returns>
		protected string parseId(string content) {
            int pos, len;
            return parseId(content, out pos, out len);
        }

        /// <summary>
        /// pos and len stay -1 when no quoted id attribute follows whitespace.
        /// </summary>
        protected string parseId(string content, out int pos, out int len) {
			pos = -1;
			len = -1;
            Match m = s_contentIdRegex.Match(content);
			string ret = null;
			if (m.Success) {
				ret = m.Groups[1].Value;
				pos = m.Groups[1].Index;
				len = m.Groups[1].Length;
			}
			return ret;
		}

		/// <summary>
		/// get an entire tag into an html block
		/// </summary>
		/// <param name="r">the stream or string to read the element from</param>
		/// <returns></returns>
		protected string getElement(TextReader r) {
			StringBuilder sb = new StringBuilder(50);
			sb.Append("<");
			char c;
			// The element is read up to and including the first '>', so a '>' inside an attribute
			// value ends it early. At end of input char.MaxValue is appended as well.
			do {
				sb.Append(c = (char) r.Read());
				if (c == '>')
					break;
			} while (c != char.MaxValue);
			return sb.ToString();
		}
	}
}
