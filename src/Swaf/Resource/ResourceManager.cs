/*
 * Resolves $name$ and $name(param)$ macros in strings, looks up translated messages, and formats
 * or parses numbers and dates under the session's culture. Macros live in one table, filled from
 * <Macro> config elements and, in checkConfigStatus, from the MacroFunctions class factory.
 * checkConfigStatus may also swap that table for a versioned dictionary from the Dictionaries
 * factory. Culture state is kept outside the object: the session's CurrentCulture and the global
 * BuiltInCulture and DefaultCulture, each held as a Culture wrapper. Pattern calls go through a
 * PatternRepository, which is registered for config and checked together with the macros.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Web;
using Swaf.Container;
using Swaf.Config;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;

namespace Swaf.Resource
{
	public class ResourceManager : MarshalByRefObject, IResourceManager, IConfigPartner
	{
		/// <summary>
		/// Pairs a Culture business object with the .NET CultureInfo named by its dotNetBaseCulture
		/// field. This wrapper is what session and application data hold.
		/// </summary>
		protected class Culture
		{
			public CultureInfo BaseInfo;
			public IBizObj Details;
			public Culture(IBizObj details)
			{
				BaseInfo = new CultureInfo((string)details.get( "dotNetBaseCulture" ));
				Details = details;
			}
		}
	   
		/// <summary>
		/// One pending replacement: where the $...$ text starts, the length of that span, and the
		/// replacement text with its length.
		/// </summary>
		private class ReplaceOccurance
		{
			public int position;
			public int paramLen;
			public int replaceLen;
			public string replaceText;
			public ReplaceOccurance(int position, int paramLen, int replaceLen, string replaceText)
			{
				this.position = position;
				this.paramLen = paramLen;
				this.replaceLen = replaceLen;
				this.replaceText = replaceText;
			}
		} 

		/// <summary>
		/// The format methods index these arrays by the integer value of NumericFormats and
		/// DateTimeFormats, so the entry order must line up with those enums.
		/// </summary>
		protected static string[] s_shortNumericFormats = { "C", "D", "E", "F", "G", "N", "P", "R", "X" };
		protected static string[] s_shortDateTimeFormats = { "d", "D", "t", "T", "f", "F", "g", "G", "M", "R", "s", "U", "Y" };
		private static IClassFactory s_macroFunctionFactory = null;

		public static IClassFactory MacroFunctionFactory
		{
			// The factory is cached on first use. registerForConfig clears it so that a new
			// configuration is looked up again.
			get { return s_macroFunctionFactory != null ? s_macroFunctionFactory : (s_macroFunctionFactory = Application.currentApp.factories["MacroFunctions"]); }
		}

		protected IApplication m_app;
		/// <summary>
		/// Translation message lists are cached by translation id string. A null entry makes
		/// getMessage load the list again, which is how clearTranslationCache works.
		/// </summary>
		protected INameAddressSupport m_activeCultureMaps = new FlexiMap();
		protected IBizObjList m_sitePages = null;
		protected IDictionary m_simpleMacros = new Hashtable();
		protected bool m_doneWithStartup = false;
		protected PatternRepository m_patterns;
		protected static IDictionary s_badHttpChars;
		protected static IDictionary s_badXmlChars;
		protected static IDictionary s_reverseBadXmlChars;
		
		/// <summary>
		/// Replacement tables for fixupForHttp, fixupForXml and fixupFromXml. For HTTP, a percent
		/// sign is dropped and space and ampersand are percent-encoded; the XML tables map &amp;,
		/// &lt; and &gt; to entities and back.
		/// </summary>
		static ResourceManager()
		{
			s_badHttpChars = new Hashtable();
			s_badHttpChars[ "%" ] = "";
			s_badHttpChars[ " " ] = "%20";
			s_badHttpChars[ "&" ] = "%26";
			s_badXmlChars = new Hashtable();
			s_badXmlChars[ "&" ] = "&amp;";
			s_badXmlChars[ "<" ] = "&lt;";
			s_badXmlChars[ ">" ] = "&gt;";
			s_reverseBadXmlChars = new Hashtable();
			s_reverseBadXmlChars[ "&gt;" ] = ">";
			s_reverseBadXmlChars[ "&lt;" ] = "<";
			s_reverseBadXmlChars[ "&amp;" ] = "&";
		}
		
		
		
		public ResourceManager(IApplication app)
		{
			m_app = app;
			m_patterns = new PatternRepository(app);
		}

		public virtual void registerForConfig(IConfigManager config)
		{
			s_macroFunctionFactory = null;
			WebRequestCreator.resetClassFactoryReferences();
			// <Macro> elements define simple macros, <WebRequestHandler> elements register URI
			// prefixes, and the pattern repository adds its own handlers.
			config.registerHandler( "...<Macro>", new MacroDefinitionConfigHandler(this) );
			config.registerHandler( "...<WebRequestHandler>", new WebRequestConfigHandler() );
			m_patterns.registerForConfig(config);
		}

		public void checkConfigStatus()
		{
			m_patterns.checkConfigStatus();
			{
				// If the Dictionaries factory yields a macro_versioning dictionary of a different
				// type, it takes over from the current table after every macro defined so far is
				// copied into it.
				IDictionary updated = m_app.factories[ "Dictionaries" ].createFromNickName( "macro_versioning" ) as IDictionary;
				if (updated != null && updated.GetType() != m_simpleMacros.GetType())
				{
					foreach (DictionaryEntry entry in m_simpleMacros)
						updated[ entry.Key ] = entry.Value;
					m_simpleMacros = updated;
				}
			}
			// Macro functions are added last and only under names not already taken, so a
			// configured macro with the same name wins.
			pullMacroFunctions();
		}
		
		private class WebRequestConfigHandler : ConfigHandler
		{
			protected static string[] s_legalAttributes = {"name"}; 
			
			public WebRequestConfigHandler()
			{
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string name = configInfo.getAttribute("name");
				string className = configInfo.getChildText();
				if (name != null) {
					// Registers "name:" as a URI prefix, so WebRequest.Create for such URIs uses a
					// WebRequestCreator for the class named in the element text. An element
					// without a name is ignored.
					System.Net.WebRequest.RegisterPrefix(name + ":", new WebRequestCreator(className));
					Application.currentApp.Log.println(99998, "Defined WebRequestHandler {0} with class type \"{1}\"", new object[]{name, className});
				} else {}
			}
		}
	
		private class MacroDefinitionConfigHandler : ConfigHandler
		{
			protected static string[] s_legalAttributes = {"name"}; 

			private ResourceManager m_resMgr;
		
			public MacroDefinitionConfigHandler(ResourceManager resMgr)
			{
				m_resMgr = resMgr;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				IList extra = configInfo.checkUnknownAttributes(s_legalAttributes);
				string name = configInfo.getAttribute("name");
				// The element text is the macro value, or empty when there is none. A later
				// definition with the same name replaces the earlier one.
				string value = configInfo.getChildText("");
				if (name != null) {
					m_resMgr.defineMacro(name, value);
					Application.currentApp.Log.println(99998, "Defined Macro {0} with value \"{1}\"", new object[]{name, value});
				} else {}
			}
		}

		protected void pullMacroFunctions()
		{
			foreach (DotNetClassInfo info in MacroFunctionFactory.entries.Values)
				if (!m_simpleMacros.Contains( info.nickName ))
				{
					// Each factory entry is created with its nickname as the only constructor
					// argument and stored under that name.
					IMacro createdObj = (IMacro) info.create(new object[] { info.nickName });
					m_simpleMacros[ info.nickName ] = createdObj;
				}
		}

		public void clearTranslationCache(Swaf.BGuid.Guid translationId)
		{
			m_activeCultureMaps.put( translationId.ToString(), null );
		}

		public virtual string getMessage( object messageId, string defVal, params object[] replacements )
		{
			string msg = null;
			
			// A session on the built-in culture skips translation and goes straight to the default
			// text.
			if (UsingBuiltInCulture == false)
			{
				Swaf.BGuid.Guid guid = CurrentCulture.get( "translationId" ) as Swaf.BGuid.Guid;
				IBizObjList messageMap = m_activeCultureMaps.get( guid.ToString() ) as IBizObjList;
				
				// The first use of a translation loads its texts through the
				// getTranslationWithTexts rule and caches the result.
				if (messageMap == null)
					m_activeCultureMaps.put( guid.ToString(), messageMap = m_app.ruleMgr.execute( "getTranslationWithTexts", guid ).CallResults as IBizObjList );
				
				if (messageMap != null)
				{
					IBizObj messageObj = messageMap.search( "textId", messageId, false );
					if (messageObj != null)
						msg = messageObj.get( "text" ).ToString();
				}
			}
			
			if (msg == null)
				msg = defVal;
			
			// Replacements are applied as string.Format arguments only when some are given, so a
			// text containing braces is returned unchanged when there are none.
			if (msg != null)
				msg = replacements == null || replacements.Length == 0 ? msg : string.Format( msg, replacements );
			
			return msg;
		}
		
		public virtual string resolve(string str)
		{
			return str == null ? null : doResolve( m_simpleMacros, str, null, false );
		}

		public virtual string resolve(string str, IDictionary localMacros)
		{
			return str == null ? null : doResolve( new DictionaryStack(localMacros,m_simpleMacros), str, null, false );
		}

		public virtual string resolve(string str, IDictionary macroExceptions, bool onlyExceptions)
		{
			return str == null ? null : doResolve( m_simpleMacros, str, macroExceptions, onlyExceptions );
		}

		public virtual string getResourceUrl(string namespaceName, string fileName)
		{
			return "";
		}

		public virtual string getMacro(string name)
		{
			IMacro macro = m_simpleMacros[ name ] as IMacro;
			// The value is computed with an empty parameter against the global table. A name that
			// is missing or is not an IMacro gives null.
			return macro == null ? null : macro.calcValue( name, "", m_simpleMacros );
		}

		public void defineMacro(string name, string val)
		{
			m_simpleMacros[ name ] = new SimpleMacro( val );
		}

		public virtual string getFileResourceUrl(string name, string fileName)
		{
			return "";
		}
		
		public virtual string generateRawPatternXml()
		{
			return m_patterns.generateRawPatternXml();
		}
		
		public virtual Regex knownGoodPattern(string pattern)
		{
			return m_patterns.knownGoodPattern(pattern);
		}
		
		public virtual string patternErrorMessage(string pattern)
		{
			return m_patterns.patternErrorMessage(pattern);
		}
		
		public virtual Match matches(string pattern, string target)
		{
			return matches( m_patterns.getPattern(pattern).regexpObject(), target);
		}
		
		public virtual Match matches(Regex pattern, string target)
		{
			return pattern.Match(target);
		}
		
		public virtual Match contains(string pattern, string target)
		{
			return contains( m_patterns.getPattern(pattern).regexpObject(), target);
		}
		
		public virtual Match contains(Regex pattern, string target)
		{
			return pattern.Match(target);
		}
		
		public virtual Match matchesPrefix(string pattern, string target)
		{
			// A leading ^ is added if absent, so the pattern matches only at the start of the
			// target.
			if ((pattern != null) && (pattern[0] != '^'))
				pattern = "^" + pattern;
			return matchesPrefix( m_patterns.getPattern(pattern).regexpObject(), target);
		}
		
		public virtual Match matchesPrefix(Regex pattern, string target)
		{
			return pattern.Match(target);
		}
		
		public virtual string replace(string pattern, string target, string literal)
		{
			return null;
		}

		public virtual string replace(Regex pattern, string target, string literal)
		{
			return null;
		}
		
		public virtual IList split(string pattern, string target)
		{
			return split( m_patterns.getPattern(pattern).regexpObject(), target);
		}
		
		public virtual IList split(Regex pattern, string target)
		{
			return null;
		}

		public virtual string fixupForHttp(string txt)
		{
			return Cmn.replace( s_badHttpChars, txt );
		}
		
		public virtual string fixupForXml(string txt)
		{
			return Cmn.replace( s_badXmlChars, txt );
		}
		
		public virtual string fixupFromXml(string txt)
		{
			return Cmn.replace( s_reverseBadXmlChars, txt );
		}
		
		// if onlyExceptions is false then resolve everything that is not in exceptions, if it is true then only items in exceptions are resolved.
		protected string doResolve( IDictionary workset, string rawData, IDictionary macroExceptions, bool onlyExceptions )
		{
			bool hasMatch = false;
			IList occurances = new ArrayList(50);
			string res = rawData;
			int diffLen = 0;
			int len = rawData.Length;
			
			// Each pass collects every $...$ reference in the text, replaces them all at once,
			// then resolves the result again, until a pass makes no change.
			for (int pos = 0 ; pos < len ; pos++)
			{
				if (rawData[ pos ] == '$')
				{
					int subCallStart = -1;
					int subCallEnd = -1;
					int subCallCounter = 0;
					int subLen;
					// The closing $ must be at parenthesis depth zero, so a parameter may hold $
					// signs and nested calls. In $f($x$)$, the $ signs of $x$ sit inside the
					// parentheses and are skipped.
					for (subLen = pos + 1 ; subLen < len ; subLen++)
					{
						if (rawData[ subLen ] == '(')
						{
							if (subCallCounter == 0)
								subCallStart = subLen;
							subCallCounter++;
						}
						else if (rawData[ subLen ] == '$' && subCallCounter == 0)
						{
							subCallEnd = subLen;
							break;
						}
						else if (subCallCounter > 0 && rawData[ subLen ] == ')')
							subCallCounter--;
					}

					if (subCallEnd != -1)
					{
						string macroName = null;
						string macroParam = null;
						
						// The text between the opening $ and the first ( is the macro name.
						// Without a (, the whole span is the name.
						if (subCallStart == -1)
							macroName = rawData.Substring( pos + 1, subCallEnd - pos - 1 );
						else
						{
							macroName = rawData.Substring( pos + 1, subCallStart - pos - 1 );
							macroParam = rawData.Substring( subCallStart + 1, subCallEnd - subCallStart - 2 );
						}
						
						if (!Cmn.IsEmpty( macroName ) && ((macroExceptions == null) || (onlyExceptions && macroExceptions.Contains( macroName )) || (!onlyExceptions && !macroExceptions.Contains(macroName)) ))
						{
							object Rawrs = workset[ macroName ];
							IMacro zaprs = null;
							// Table values that are not IMacro are treated as literal text.
							if (Rawrs is IMacro)
								zaprs = (IMacro)Rawrs;
							else if (Rawrs != null)
								zaprs = new SimpleMacro( Rawrs.ToString() );
							
							if (zaprs != null)
							{
								// The parameter is resolved first, with the workset as local
								// macros, and then the macro computes its value from it.
								string newParam = resolve( macroParam, workset );
								string repVal = zaprs.calcValue( macroName, newParam, workset );
								
								// A value that is just the reference again, such as $x$ for macro
								// x, is not recorded. This keeps the repeated passes from looping
								// forever.
								if (repVal != null && (repVal.Length != (macroName.Length + 2) || repVal.Substring(1, repVal.Length - 2).CompareTo( macroName ) != 0))
								{
									// For example, "a$x$b" with x giving "1" records position 1,
									// span length 3 and replacement length 1, so the pass produces
									// "a1b".
									ReplaceOccurance item = new ReplaceOccurance( pos, subCallEnd - pos + 1, repVal.Length, repVal );
									occurances.Add( item );
									diffLen += item.replaceLen - item.paramLen;
								}
							}
							else
								subCallEnd = pos;
						}
						else
							subCallEnd = pos;
					
						pos = subCallEnd;
					}
				}
			}

			if (occurances.Count > 0)
			{
				// diffLen is the sum of replacement lengths minus span lengths, and it is used to
				// size the builder.
				StringBuilder newData = new StringBuilder( rawData.Length + diffLen );
				int last = 0;
				
				foreach (ReplaceOccurance item in occurances)
				{
					// copy any unchanged sections of the old string
					for (int ix = last ; ix < item.position ; ix++)
						newData.Append(rawData[ix]);
					
					// Replace the object reference with the new text
					newData.Append(item.replaceText);
					
					// Skip copying the old object reference
					last = item.position + item.paramLen;
				}
				
				for (int ix = last ; ix < len ; ix++)
					newData.Append(rawData[ix]);
				
				return doResolve( workset, newData.ToString(), macroExceptions, onlyExceptions );
			}else
			{
				// checking out of existing environment variables starting with "_" to see if we should do a substitution for the requested variable.
				if (res.Equals(rawData) && res.StartsWith("$_"))
				{
					int locIsolatedEnv = rawData.IndexOf("$",2)-2;
					if (locIsolatedEnv>2)
					{
						string strIsolatedEnvName = rawData.Substring(2, locIsolatedEnv);
						string envValToSubstitute = System.Environment.GetEnvironmentVariable(strIsolatedEnvName.ToLower());
						if (!string.IsNullOrEmpty(envValToSubstitute))
						{
							rawData = envValToSubstitute;
						}
					}
				}	
				
				return rawData;
			}
		}
		
		public virtual string format(DateTime source, DateTimeFormats format)	
		{
			// Uses the session culture or the default culture; if neither is set, ToString
			// uses the thread's culture.
			return source.ToString(s_shortDateTimeFormats[(int)format], UnderlyingCulture.DateTimeFormat);
		}
		
		public virtual string format(short source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(int source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(long source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(double source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(float source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(decimal source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(uint source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(ulong source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		public virtual string format(ushort source, NumericFormats format)	
		{
			return source.ToString(s_shortNumericFormats[(int)format], UnderlyingCulture.NumberFormat);
		}
		
		/// <summary>
		/// Parsing uses the same culture fallback as the format methods.
		/// </summary>
		public virtual DateTime dateFromString( string source )
		{
			return DateTime.Parse( source, UnderlyingCulture.DateTimeFormat );
		}
			
		public virtual object numberFromString( string source, NumberTypes type )
		{
			switch (type)
			{
				case NumberTypes.Decimal:	return decimal.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.Double:	return double.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.Float:		return float.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.Int:		return int.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.Long:		return long.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.Short:		return short.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.UInt:		return uint.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.ULong:		return ulong.Parse( source, UnderlyingCulture.NumberFormat );
				case NumberTypes.UShort:	return ushort.Parse( source, UnderlyingCulture.NumberFormat );
			}
			
			// Any NumberTypes value not listed above gives null.
			return null;
		}

		public virtual IBizObj CurrentCulture
		{
			get
			{
				// The session holds a Culture wrapper. When there is none, the built-in culture is
				// reported.
				Culture cloture = Application.currentApp.sessionData[ "CurrentCulture" ] as Culture;
				return cloture == null ? BuiltInCulture : cloture.Details;
			}
			
			set
			{
				// Null, or a Culture whose translationId equals the built-in one's, clears the
				// session entry so UsingBuiltInCulture becomes true. Other Culture objects are
				// wrapped and stored, and any other type throws.
				if (value == null || (value.isKindOf( "Culture" ) && value.get( "translationId" ).Equals( BuiltInCulture.get( "translationId" ) )))
					Application.currentApp.sessionData[ "CurrentCulture" ] = null;
				else if (value.isKindOf( "Culture" ))
					Application.currentApp.sessionData[ "CurrentCulture" ] = new Culture( value );
				else
					throw new GlobalizationException( string.Format( "The bizobj type '{0}' is not a know type of Culture.", value.type.Name ) );
			}
		}
		
		public virtual IBizObj BuiltInCulture
		{
			get
			{
				Culture cloture = Application.globalApp.appData[ "BuiltInCulture" ] as Culture;
				IBizObj rawCloture = null;
				
				// The global entry may first hold a raw business object. On the first read it is
				// replaced by its Culture wrapper, so the CultureInfo is built only once.
				if (cloture == null && (rawCloture = Application.globalApp.appData[ "BuiltInCulture" ] as IBizObj) != null)
					Application.globalApp.appData[ "BuiltInCulture" ] = cloture = new Culture( rawCloture );
				
				if (cloture != null)
					rawCloture = cloture.Details;
					
				return rawCloture;
			}
		}
		
		public bool UsingBuiltInCulture
		{
			get
			{
				Culture loc = Application.currentApp.sessionData[ "CurrentCulture" ] as Culture;
				return loc == null;
			}
		}
		
		protected CultureInfo UnderlyingCulture
		{
			get
			{
				Culture loc = Application.currentApp.sessionData[ "CurrentCulture" ] as Culture;
				if (loc == null)
					loc = Application.globalApp.appData[ "DefaultCulture" ] as Culture;
				
				return loc == null ? CultureInfo.CurrentCulture : loc.BaseInfo;
			}
		}
	}
}
