/*
 * Translates a pattern language with {keyword} macros into .NET regular expressions. Config
 * handlers fill the keyword list and the loop-optimization table, and getPattern parses a source
 * string once through Parser, caching the result per source text. Parser descends from alternation
 * to sequence to atom to keyword, writing regex text into a builder. Along the way it tracks each
 * piece's complexity class (LOOPABLE through ANY) to decide when a piece must be wrapped in a
 * non-capturing group. Regexes are compiled only on first use, and RawPattern/RawKeyword elements
 * reload previously generated output without parsing it again.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Xml;
using Swaf;
using Swaf.Config;

namespace Swaf.Resource
{
	public class PatternRepository : IConfigPartner
	{
		public virtual void registerForConfig(IConfigManager cm)
		{
				// Each element path gets its own handler instance bound to this repository; the
				// handlers run as the config manager meets matching elements.
				cm.registerHandler("...<PatternConfig> <LoopOptimization>", new AnonymousClassConfigHandler(this));
				cm.registerHandler("...<PatternConfig> <Composite>", new AnonymousClassConfigHandler1(this));
				cm.registerHandler("...<PatternConfig> <Keyword>", new AnonymousClassConfigHandler2(this));
				cm.registerHandler("...<PatternRepositoryNoise>", new AnonymousClassConfigHandler3(this));
				
				// These two handlers let us load a previously-computed
				// pattern set w/o computing it again. The keyword and
				// pattern sets can be saved out with generateRawPatternXml.
				
				cm.registerHandler("...<PatternConfig> <RawPattern>", new RawPatternConfigHandler(this));
				cm.registerHandler("...<PatternConfig> <RawKeyword>", new RawKeywordConfigHandler(this));
		}

		public void checkConfigStatus()
		{
		}
		
		/// <summary>
		/// Maps pattern source text to its Pattern, so every source string is parsed at most once.
		/// </summary>
		protected internal IDictionary patterns_;
		/// <summary>
		/// Maps the complexity names used in Composite elements to the class constants; it is
		/// filled lazily by the first Composite element.
		/// </summary>
		protected internal IDictionary complexityMap_ = new Hashtable();
		/// <summary>
		/// Keywords are tried in list order by consumeKeyword, and when match lengths tie, the
		/// later keyword wins, so both the order and sortKeywords matter.
		/// </summary>
		protected internal ArrayList m_keywords;
		
		/// <summary>
		/// Keyed by lookup strings of the form (?:x&lt;char&gt;)&lt;suffix&gt;, built in
		/// consumeKeyword; each value is the configured child text.
		/// </summary>
		protected internal IDictionary loopOptimizations_ = new Hashtable();
		
		protected Swaf.IApplication m_app;
		
		protected internal bool noisy = false;
		
		
		[Serializable]
    	public class BadPattern:BaseException
    	{
        	/// <summary>
        	/// Every construction through a message constructor logs the exception at level 99999;
        	/// deserialization does not.
        	/// </summary>
        	public BadPattern(string message):base(message)
        	{
        		Application.currentApp.Log.println(99999, "Throwing " + this);
        	}
        	public BadPattern(string message, Exception innerException):base(message, innerException)
        	{
        		Application.currentApp.Log.println(99999, "Throwing " + this);
        	}
        	public BadPattern(SerializationInfo info, StreamingContext context) : base(info, context)
        	{
        	}
    	}
    
		
		public PatternRepository(Swaf.IApplication app)
		{
			m_app = app;
			m_keywords = new ArrayList();
			patterns_ = new Hashtable();
		}
		
		public void  sortKeywords()
		{
			m_keywords.Sort();
		}
		
		/// <summary>
		/// Complexity classes, ordered so that Math.Max in consumeSequence picks the most complex
		/// child; any value of 2 or above makes consumeKeyword wrap its expansion.
		/// </summary>
		public const int LOOPABLE = 0;
		public const int SEQUENCE = 1;
		public const int ALTERNATION = 2;
		public const int NONE = 3;
		public const int ANY = 4;
		
		/// <summary>
		/// Stores the regex as given, with no Parser run, so an invalid regex only surfaces when
		/// regexpObject compiles it.
		/// </summary>
		internal void  registerRawPattern(string pattern, string regex, int complexity)
		{
			patterns_[pattern] = new Pattern(this, pattern, regex, complexity);
		}
		internal void  registerRawKeyword(string keyword, string prefix, string suffix, int childType, int complexity)
		{
			m_keywords.Add(new Keyword(this, keyword, prefix, suffix, childType, complexity));
		}
		/// <summary>
		/// The element and attribute names written here are the ones RawPatternConfigHandler and
		/// RawKeywordConfigHandler read, so the output can be fed back as config.
		/// </summary>
		public string  generateRawPatternXml()
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
			xw.WriteStartElement("PatternConfig");
			foreach (Pattern p in patterns_.Values)
			{
				xw.WriteStartElement("RawPattern");
				xw.WriteAttributeString("pattern", p.pattern());
				xw.WriteAttributeString("regex", p.regexpString());
				xw.WriteAttributeString("complexity", p.complexity().ToString());
				xw.WriteEndElement();
			}
			foreach (Keyword k in m_keywords)
			{
				xw.WriteStartElement("RawKeyword");
				// Reading keywordRegexp compiles the keyword's regex if it has not been compiled
				// yet; its ToString gives back the pattern text.
				xw.WriteAttributeString("keyword", k.keywordRegexp.ToString());
				xw.WriteAttributeString("prefix", k.prefixRegexp);
				xw.WriteAttributeString("suffix", k.suffixRegexp);
				xw.WriteAttributeString("childType", k.childType.ToString());
				xw.WriteAttributeString("complexity", k.complexity.ToString());
				xw.WriteEndElement();
			}
			xw.WriteEndElement();
			return sw.ToString();
		}
		
		private class RawPatternConfigHandler:ConfigHandler
		{
			protected static string[] s_legalAttributes = new string[]{"pattern", "regex", "complexity"};
			private PatternRepository m_rep;
			public RawPatternConfigHandler(PatternRepository rep)
			{
				m_rep = rep;
			}
			public override void  executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				m_rep.registerRawPattern(configInfo.getAttribute("pattern"),
					configInfo.getAttribute("regex"),
					int.Parse(configInfo.getAttribute("complexity"))
				);
			}
		}
		private class RawKeywordConfigHandler:ConfigHandler
		{
			protected static string[] s_legalAttributes = new string[]{"keyword", "prefix", "suffix", "childType", "complexity"};
			private PatternRepository m_rep;
			public RawKeywordConfigHandler(PatternRepository rep)
			{
				m_rep = rep;
			}
			public override void  executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				m_rep.registerRawKeyword(
					configInfo.getAttribute("keyword"),
					configInfo.getAttribute("prefix"),
					configInfo.getAttribute("suffix"),
					int.Parse(configInfo.getAttribute("childType")),
					int.Parse(configInfo.getAttribute("complexity"))
				);
			}
		}
		
		protected internal class AnonymousClassConfigHandler:ConfigHandler
		{
			private PatternRepository enclosingInstance;
			public AnonymousClassConfigHandler(PatternRepository enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}
			protected static string[] s_legalAttributes = new string[]{"what"};
			public override void  executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string what = configInfo.getAttribute("what");
				string loop = configInfo.getChildText();
				
				// A later element with the same what value replaces the earlier entry.
				enclosingInstance.loopOptimizations_[what] = loop;
			}
		}
		protected internal class AnonymousClassConfigHandler1:ConfigHandler
		{
			private PatternRepository enclosingInstance;
			public AnonymousClassConfigHandler1(PatternRepository enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}
			protected static string[] s_legalAttributes = new string[]{"name", "pre", "post", "child", "result"};
			public override void  executeBefore(IConfigElement configInfo)
			{
				// The names are aliases: atom, loop and loopable all map to LOOPABLE; seq and
				// sequence map to SEQUENCE; alt and alternation map to ALTERNATION.
				if (enclosingInstance.complexityMap_.Count == 0)
				{
					enclosingInstance.complexityMap_["none"] = (System.Int32) NONE;
					enclosingInstance.complexityMap_["atom"] = (System.Int32) LOOPABLE;
					enclosingInstance.complexityMap_["loop"] = (System.Int32) LOOPABLE;
					enclosingInstance.complexityMap_["loopable"] = (System.Int32) LOOPABLE;
					enclosingInstance.complexityMap_["seq"] = (System.Int32) SEQUENCE;
					enclosingInstance.complexityMap_["sequence"] = (System.Int32) SEQUENCE;
					enclosingInstance.complexityMap_["alt"] = (System.Int32) ALTERNATION;
					enclosingInstance.complexityMap_["alternation"] = (System.Int32) ALTERNATION;
					
					enclosingInstance.complexityMap_["any"] = (System.Int32) ANY;
				}
				
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string name = configInfo.getAttribute("name");
				string pre = configInfo.getAttribute("pre");
				string post = configInfo.getAttribute("post");
				string child = configInfo.getAttribute("child");
				string result = configInfo.getAttribute("result");
				
				int childType = (System.Int32) enclosingInstance.complexityMap_[child];
				int resultType = (System.Int32) enclosingInstance.complexityMap_[result];
				
				// A child must be none, a loopable atom or any; a result must be atom, seq or alt.
				if (childType != NONE && childType != LOOPABLE && childType != ANY)
				{
					xmlError(configInfo.Context, "child=\"" + child + "\": expected 'none' or 'atom' or 'any'");
				}
				if (resultType != LOOPABLE && resultType != SEQUENCE && resultType != ALTERNATION)
				{
					xmlError(configInfo.Context, "result=\"" + result + "\": expected 'atom' or 'seq' or 'alt'");
				}
				// A composite's name is used directly as the keyword regex, so brace-wrapped names
				// belong to Keyword elements instead.
				if (name.StartsWith("{"))
				{
					xmlError(configInfo.Context, "name=\"" + name + "\": must be a regexp, not of the form \"{...}\"");
				}
				try
				{
					enclosingInstance.registerComposite(name, pre, post, childType, resultType);
				}
				catch (Swaf.Resource.PatternRepository.BadPattern exception)
				{
					xmlError(configInfo.Context, exception.Message, exception);
				}
			}
		}
		
		protected internal class AnonymousClassConfigHandler2:ConfigHandler
		{
			private PatternRepository enclosingInstance;
			public AnonymousClassConfigHandler2(PatternRepository enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}
			protected static string[] s_legalAttributes = new string[]{"name", "extra", "HACK"};
			public override void  executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string name = configInfo.getAttribute("name");
				string extra = configInfo.getAttribute("extra");
				// The expansion text comes from the HACK attribute, falling back to the element's
				// child text, and then to an empty string.
				string HACK = configInfo.getAttribute("HACK");
				
				if (HACK == null)
				{
					HACK = configInfo.getChildText();
				}
				if (extra == null)
				{
					// optional-* and not-* don't have a plural
					extra = (name.StartsWith("{optional-") || name.StartsWith("{not-"))?"false":"true";
				}
				if (HACK == null)
					HACK = "";
				if (!(name.StartsWith("{") && name.EndsWith("}")))
				{
					xmlError(configInfo.Context, "name=\"" + name + "\": must be of the form \"{...}\"");
				}
				// Removes the surrounding braces, so {digit} becomes digit.
				name = name.Substring(1, (name.Length - 1) - 1);
				try
				{
					// The base keyword rethrows on a bad pattern. The derived forms are registered
					// without throwing, so their failures are returned and discarded.
					enclosingInstance.registerSimple(name, HACK, true);
					// For name digit, this adds digits, optional-digits, optional-digit and
					// not-digit, each built from the same expansion wrapped in a quantifier
					// keyword.
					if (bool.Parse(extra))
					{
						enclosingInstance.registerSimple(name + "s", "{1+ " + HACK + "}", false);
						enclosingInstance.registerSimple("optional-" + name + "s", "{0+ " + HACK + "}", false);
						
						enclosingInstance.registerSimple("optional-" + name, "{0-1 " + HACK + "}", false);
						enclosingInstance.registerSimple("not-" + name, "{not " + HACK + "}", false);
					}
				}
				catch (Swaf.Resource.PatternRepository.BadPattern exception)
				{
					xmlError(configInfo.Context, exception.Message, exception);
				}
			}
		}
		
		protected internal class AnonymousClassConfigHandler3:ConfigHandler
		{
			private PatternRepository enclosingInstance;
			public AnonymousClassConfigHandler3(PatternRepository enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}
			protected static string[] s_legalAttributes = new string[]{"noisy"};
			public override void  executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				enclosingInstance.noisy = bool.Parse(configInfo.getAttribute("noisy"));
			}
		}
		
		/// <summary>
		/// The keyword regex, prefix and suffix are stored as raw regex text without parsing;
		/// groups 1 and 2 of the keyword's match later become n and m in the suffix.
		/// </summary>
		public void  registerComposite(string keywordRegexp, string prefixRegexp, string suffixRegexp, int childType, int complexity)
		{
			m_keywords.Add(new Keyword(this, keywordRegexp, prefixRegexp, suffixRegexp, childType, complexity));
		}

		/// <summary>
		/// Registers a simple keyword whose expansion is the compiled form of <code>replacePattern</code>.
		/// </summary>
		/// <param name="keywordPattern"></param>
		/// <param name="replacePattern"></param>
		/// <param name="throwOnError"></param>
		/// <returns>null on success, otherwise the error message when <code>throwOnError</code> is false.</returns>
		public string  registerSimple(string keywordPattern, string replacePattern, bool throwOnError)
		{
			try
			{
				Pattern pat = getPattern(keywordPattern);
				Pattern rep = getPattern(replacePattern);
				// Both the name and the expansion go through the Parser. The stored keyword regex
				// is the escaped name, and the prefix is the expansion's regex. With a null
				// suffix, consumeKeyword emits just that prefix.
				m_keywords.Add(new Keyword(this, pat.regexpString(), rep.regexpString(), (string)null, NONE, rep.complexity()));
			}
			catch (BadPattern p)
			{
				// With throwOnError false, the failure is reported as the returned message
				// instead.
				if (throwOnError)
					throw p;
				return p.Message;
			}
			return null;
		}

		/// <summary>
		/// Falls back to the regex for the pattern text "dummy" and then to null, logging each
		/// failure rather than throwing.
		/// </summary>
		public Regex  knownGoodPattern(string pattern)
		{
			try
			{
				return getPattern(pattern).regexpObject();
			}
			catch (Exception e)
			{
				Swaf.Application.currentApp.Log.println(99999, "PatternRepository.knownGoodPattern(): " + e);
			}
			try
			{
				return getPattern("dummy").regexpObject();
			}
			catch (Exception ee)
			{
				Swaf.Application.currentApp.Log.println(99999, "PatternRepository.knownGoodPattern(): can't even compile \"dummy\": " + ee);
			}
			return null;
		}
		
		public string  patternErrorMessage(string pattern)
		{
			try
			{
				// A valid pattern is cached by getPattern as a side effect of this check.
				Pattern dummy = getPattern(pattern);
				return null;
			}
			catch (BadPattern p)
			{
				return p.Message;
			}
		}
			
		public Pattern getPattern(string pattern)
		{
			Pattern p = (Pattern) patterns_[pattern];
			// The Pattern constructor parses eagerly and throws BadPattern on bad syntax before
			// the cache assignment, so failed patterns are never cached.
			if (p == null)
			{
				p = new Pattern(this, pattern);
				patterns_[pattern] = p;
			}
			return p;
		}
		
		// The Pattern class just delays the work of compiling the pattern, and then stores it
		// The Parser class does the actual work of expanding the pattern and doing loop optimization
		public class Pattern
		{
			protected internal string pattern_;
			protected internal string regexpString_;
			protected internal Regex regexpObject_;
			protected internal int complexity_;
			protected PatternRepository m_rep;
			protected internal Pattern(PatternRepository rep, string pat)
			{
				m_rep = rep;
				pattern_ = pat;
				// Parsing happens here, but compilation of the resulting regex waits until
				// regexpObject is first called.
				Parser parser = new Parser(rep, pattern_);
				complexity_ = parser.consumePattern(m_rep);
				regexpString_ = parser.dest.ToString();
			}
			public Pattern(PatternRepository rep, string pattern, string regex, int complexity)
			{
				m_rep = rep;
				pattern_ = pattern;
				complexity_ = complexity;
				regexpString_ = regex;
			}
			protected void  createPattern()
			{
				regexpObject_ = m_rep.compileRegexp(regexpString_);
			}
			public virtual string pattern()
			{
				return pattern_;
			}
			public virtual string regexpString()
			{
				return regexpString_;
			}
			/// <summary>
			/// Compilation errors surface here as BadPattern from compileRegexp.
			/// </summary>
			public virtual Regex regexpObject()
			{
				if (regexpObject_ == null)
				{
					createPattern();
				}
				return regexpObject_;
			}
			public virtual int complexity()
			{
				return complexity_;
			}
		}
		
		// A keyword used when parsing patterns. The keyword's regular expression is
		// compiled on demand.
		public class Keyword : IComparable
		{
			protected PatternRepository m_rep;
			internal string prefixRegexp;
			internal string suffixRegexp;
			internal int childType;
			internal int complexity;
			protected string m_keyword;
			
			/// <summary>
			/// The compiled regular expression of the keyword.
			/// </summary>
			protected Regex m_keywordRegexp;
			
			
			protected internal Keyword(PatternRepository rep, string keyword, string prefixRegexp, string suffixRegexp, int childType, int complexity)
			{
				m_rep = rep;
				m_keyword = keyword;
				this.prefixRegexp = prefixRegexp;
				this.suffixRegexp = suffixRegexp;
				this.childType = childType;
				this.complexity = complexity;
			}

			public Regex keywordRegexp
			{
				get {
					if (m_keywordRegexp == null)
					{
						// done on demand
						m_keywordRegexp = m_rep.compileRegexp(m_keyword);
					}
					
					return m_keywordRegexp;
				}
			}
			
			public int CompareTo(object obj)
			{
				// Swaps the results 1 and -1 from String.Compare, so Sort orders keywords in
				// reverse of String.Compare.
				int i = String.Compare(m_keyword,((Keyword)obj).m_keyword);
				
				
				if (i==1)
					return -1;
				
				if (i==-1)
					return 1;
				
				return 0;
			}
		}
		
		
	
		public class Parser
		{
			protected PatternRepository m_rep;
			protected internal string src;
			/// <summary>
			/// pos is the next unread index into src, end is src.Length, and dest accumulates the
			/// regex being generated.
			/// </summary>
			protected internal int pos;
			protected internal int end;
			protected internal StringBuilder dest;
			public Parser(PatternRepository rep, string src)
			{
				m_rep = rep;
				this.src = src;
				end = src.Length;
				pos = 0;
				dest = new StringBuilder();
			}

			/// <summary>
			/// Anything left unread after the top-level alternation, such as a stray ) or }, is
			/// reported as unexpected.
			/// </summary>
			public virtual int consumePattern(PatternRepository rep)
			{
				int complexity = consumeAlternation(rep);
				if (pos < end)
				{
					error("Unexpected '" + src[pos] + "'");
				}
				return complexity;
			}
			
			protected internal virtual int consumeAlternation(PatternRepository rep)
			{
				int complexity = consumeSequence(rep);
				
				while (pos < end && ('|' == src[pos]))
				{
					// Any | makes the whole result ALTERNATION, so the complexity of later
					// branches is not needed.
					complexity = ALTERNATION;
					pos++;
					dest.Append('|');
					
					consumeSequence(rep);
				}
				return complexity;
			}
			
			protected internal virtual int consumeSequence(PatternRepository rep)
			{
				int complexity = LOOPABLE;
				int i = 0;
				// A sequence ends at |, ) or }, leaving that character for the caller to consume.
				while (pos < end && src[pos] != '|' && src[pos] != ')' && src[pos] != '}')
				{
					complexity = System.Math.Max(complexity, consumeAtom(rep));
					i++;
				}

				// For example, "ab" yields SEQUENCE and "a" stays LOOPABLE; an empty sequence also
				// stays LOOPABLE.
				if (i >= 2 && complexity == LOOPABLE)
					// a sequence of two or more loopable atoms is a sequence
					complexity = SEQUENCE;
				
				return complexity;
			}
			
			protected internal virtual int consumeAtom(PatternRepository rep)
			{
				int complexity = LOOPABLE;

				char ch = src[pos++];

				switch (ch)
				{
					
					// Parentheses become a capturing group in the output; the group counts as
					// LOOPABLE.
					case '(':
						dest.Append('(');
						consumeAlternation(rep);
						dest.Append(')');
						consumeChar(')');
						break;
					
					// On any failure, pos and dest are rolled back and the keyword list is sorted
					// before one more attempt. The changed order can change which equal-length
					// match wins, and a second failure propagates.
					case '{':
						int savePos = pos;
						int saveLen = dest.Length;
						try
						{
							complexity = consumeKeyword(rep);
							consumeChar('}');
						}
						catch (Exception)
						{
						    pos = savePos;
						    dest.Length = saveLen;
						    rep.sortKeywords();
						    complexity = consumeKeyword(rep);
						    consumeChar('}');
						}
						break;
					
					// These regex metacharacters are escaped, so they match literally; only ( ) {
					// } and | keep a structural meaning in the pattern language.
					case '$':
					case '*':
					case '+':
					case '.':
					case '?':
					case '[':
					case '\\':
					case ']':
					case '^':
						dest.Append('\\').Append(ch);
						break;
					
					case '|':
					case ')':
					case '}':
						// this should never happen
						error("internal error in consumeAtom(rep)", pos - 1);
						break;
					
					default:
						dest.Append(ch);
						break;
				}
				return complexity;
			}
			
			
			/// <summary>
			/// Returns complexity
			/// </summary>
			/// <param name="rep"></param>
			/// <returns></returns>
			protected internal virtual int consumeKeyword(PatternRepository rep)
			{
				Keyword bestMatch = null;
				int bestMatchLen = - 1;
				string bestN = null;
				string bestM = null;
				// Keyword regexes are matched against the whole remaining source, and only matches
				// starting at index 0 count.
				string thisKeyword = src.Substring(pos);
				
				foreach (Keyword kw in rep.m_keywords)
				{
					Regex re = kw.keywordRegexp;
					Match m = re.Match(thisKeyword);
					// The longest match wins; with >=, a later keyword of equal length replaces an
					// earlier one.
					if ( m.Success && m.Index == 0 && m.Length >= bestMatchLen)
					{
						bestMatch = kw;
						bestMatchLen = m.Length;
						bestN = m.Groups[1].Value;
						bestM = m.Groups[2].Value;
					}
				}
				
				if (bestMatch == null)
				{
					error("Unknown {keyword}", pos - 1);
				}
				// A zero-length match would leave pos unchanged, so it is rejected.
				if (bestMatchLen == 0)
				{
					error("Keyword \\{" + bestMatch.keywordRegexp.ToString() + "\\} matches zero characters", pos - 1);
				}
				
				pos += bestMatchLen;
				// prefixPos records where this keyword's output starts, so the whole expansion can
				// be wrapped at the end.
				int prefixPos = dest.Length;
				
				dest.Append(bestMatch.prefixRegexp);
				
				string suffix = bestMatch.suffixRegexp;

				// Only suffixes that begin like a quantifier get placeholder substitution and
				// shortening.
				if (suffix != null && suffix.Length >= 1 && "{?+*".IndexOf((System.Char) suffix[0]) >= 0 )
				{
					// send {n} {m}
					suffix = Swaf.Cmn.replaceOneLiteral(suffix , "n", bestN);
					suffix = Swaf.Cmn.replaceOneLiteral(suffix , "m", bestM);
					
					// optimize {0,1} --> ?, {0,} --> *, {1,} -->+, and remove {1}
					suffix = Swaf.Cmn.replaceOneLiteral(suffix , "{0,1}", "?");
					suffix = Swaf.Cmn.replaceOneLiteral(suffix , "{0,}", "*");
					suffix = Swaf.Cmn.replaceOneLiteral(suffix , "{1,}", "+");
					suffix = Swaf.Cmn.replaceOneLiteral(suffix , "{1}", "");
				}
				
				if (bestMatch.suffixRegexp != null)
				{
					// For character classes [abc],
					// sort, compress ranges, and quote shared chars in "[", "]", "^", "-", "\".
					// Thus "cba" becomes "a-c".
					if (bestMatch.prefixRegexp.Equals("[") || bestMatch.prefixRegexp.Equals("[^"))
					{
						char[] chars = bestN.ToCharArray();
						// Sorting lets each run of consecutive characters be written as a range.
						// For example, "ab" has prev a and cur b, which are not more than one
						// apart, so it is written as "ab" with no dash.
						System.Array.Sort(chars);
						int i = 0;
						while (i < chars.Length)
						{
							char prev = chars[i++];
							char cur  = prev;
							while (i < chars.Length && chars[i] == cur+1)
								cur = chars[i++];
							// Characters that are special inside a class get a backslash, so ] is
							// written as \].
							string s1 = (prev == ']' || prev == '^' || prev == '-' || prev == '[' || prev == '\\') ? "\\" : "";
							string s2 = (cur  == ']' || cur  == '^' || cur  == '-' || cur  == '[' || cur  == '\\') ? "\\" : "";
							string s3 = s1 + prev;
							string s4 = s2 + cur;
							dest.Append(s3);
							if (cur > prev + 1)
								dest.Append('-');
							if (cur != prev)
								dest.Append(s4);
						}
					}
					else if (suffix.Equals("regexp"))
					{
						// the special hard-coded invocation: the suffix is the second matched group
						suffix = bestM;
					}
					else
					{
						// composite expands {prefixExpansion child suffixExpansion} with loop optimization
						if (bestMatch.childType != NONE)
						{
							// The child pattern is parsed in place, up to the closing }, and
							// written directly after the prefix.
							int loopOptPos = dest.Length;
							// do what consumeAlternation does, but without match the "|"
							int childComplexity = consumeAlternation(rep);
							int endContentPos = dest.Length;
							int contentLen = endContentPos - loopOptPos;
							
							// optimize mandatory one char captures...
							if (contentLen == 2 || (contentLen == 3 && dest[endContentPos - 3] == '\\'))
							{
								// The child expansion is two characters, or three beginning with a
								// backslash, and its last character plus the suffix form the
								// lookup key. For example, a last character a with suffix + gives
								// (?:xa)+.
								string loopOptPattern = "(?:" + "x" + dest[endContentPos - 1] + ")" + suffix;
								string loopOpt = (string) rep.loopOptimizations_[loopOptPattern];
								if (loopOpt != null)
								{
									// The last character is replaced by the configured text minus
									// its first character. The suffix is then cleared, because
									// that text already contains the repetition.
									dest.Remove(endContentPos - 1, 1);
									dest.Insert(endContentPos - 1, loopOpt.Substring(1));
									
									childComplexity = LOOPABLE;
									suffix = "";
								}
								
							}
							
							if (bestMatch.childType == LOOPABLE)
							{

								// optimize (xyzzy)+, (xyzzy)*, (xyzzy){n,m} ---> (?:xyzzy)+ etc.
								if (childComplexity > LOOPABLE)
								{
									// A child more complex than one atom is grouped before the
									// suffix applies, so ab|cd with suffix + becomes (?:ab|cd)+.
									dest.Insert(loopOptPos, "(?:").Append(')');
								}
							}
						}
					}
				}
				

				if (suffix != null)
					dest.Append(suffix);
				// An expansion of complexity 2 or above is wrapped whole so that it behaves as a
				// single loopable atom to its enclosing pattern.
				if (bestMatch.complexity >= 2)
				{
					// be over with it, wrap subexpressions in non-capturing parens
					dest.Insert(prefixPos, "(?:").Append(')');
					return LOOPABLE;
				}
				return bestMatch.complexity;
			}
			
			// if c matches the character at pos, move pos forward,
			// otherwise report an error
			protected internal void  consumeChar(char c)
			{
				// Consumes exactly one expected character, or raises BadPattern at the current
				// position.
				if (pos >= end || src[pos] != c)
				{
						error("Expected '" + c + "'");
				}
				pos++;
			}
			protected internal bool consumeCharIfMatches(char c)
			{
				if (pos < end && src[pos] == c)
				{
					pos++;
					return true;
				}
				return false;
			}
			
			protected internal virtual void  error(string details)
			{
				error(details, pos);
			}
			protected internal virtual void  error(string details, int pos)
			{
				// The message shows the unread rest of the source, or "end of" when pos is past
				// the end, followed by the full pattern.
				string msg = details + " at " + (pos >= end?
								"end of":
								("/" + src.Substring(pos, end - pos) + "/ in")) +
								" pattern /" + src + "/";
				throw new BadPattern(msg);
			}
		}

		internal Regex compileRegexp(string regexp)
		{
			Regex re = null;
			try
			{
				// An ArgumentException from the Regex constructor is logged and converted to
				// BadPattern, so callers only have to catch that one type.
				re = new Regex(regexp);
			}
			catch (System.ArgumentException e)
			{
				Application.currentApp.Log.println(-1, "Unexpected regexp error: regexp=/" + regexp + "/; error=" + e.Message);
				throw new BadPattern("Regexp/" + regexp + "/: " + e.Message);
			}
			return re;
		}
	}
}
