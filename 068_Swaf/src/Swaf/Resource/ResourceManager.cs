/*
 * Provides macro expansion of strings, translated message lookup, regex matching, HTTP and XML
 * character escaping, and culture-aware number and date formatting. registerForConfig adds
 * handlers for Macro and WebRequestHandler elements. checkConfigStatus then finalises the macro
 * dictionary and adds macro functions from the "MacroFunctions" factory. Every resolve overload
 * expands strings against that dictionary through doResolve. Pattern calls go to
 * PatternRepository. Culture state lives under "CurrentCulture" in session data and under
 * "BuiltInCulture" and "DefaultCulture" in application data, and getMessage and the format and
 * parse methods read it from there.
 */
namespace Swaf.Resource
{
	using System;
	using System.Collections;
	using Swaf;
	using Swaf.Resource;
	using Swaf.Logging;
	using Swaf.Call;
	using Swaf.Config;
	using Swaf.Agent;
	using Swaf.BGuid;
	using Swaf.BizRule;
	using Swaf.Interface;
	using Swaf.BizObj;
	using Swaf.Crypto;
	using Swaf.Container;
	using System.Text;
	using System.Globalization;
	using System.Text.RegularExpressions;
	using System.Net;

	public class ResourceManager : MarshalByRefObject, IResourceManager, Swaf.Config.IConfigPartner
	{
		/// <summary>
		/// Maps macro names to IMacro objects, or to values that doResolve wraps in a SimpleMacro.
		/// checkConfigStatus may replace it with the "macro_versioning" dictionary.
		/// </summary>
		protected System.Collections.IDictionary m_simpleMacros = new Hashtable();
		/// <summary>
		/// Caches translation lists keyed by the translationId string. clearTranslationCache stores
		/// null, so the next getMessage for that culture reloads the list.
		/// </summary>
		protected INameAddressSupport m_activeCultureMaps = new FlexiMap();
		protected IBizObjList m_sitePages;
		protected IApplication m_app;
		protected PatternRepository m_patterns;
		protected bool m_doneWithStartup = false;

		/// <summary>
		/// Indexed by (int)NumericFormats, so each entry's position must equal the numeric value of
		/// its enum member.
		/// </summary>
		protected static string[] s_shortNumericFormats = new string[]
			{
				"C",
				"D",
				"E",
				"F",
				"G",
				"N",
				"P",
				"R",
				"X"
			};

		/// <summary>
		/// Indexed by (int)DateTimeFormats in the same way, so the positions must follow that
		/// enum's values.
		/// </summary>
		protected static string[] s_shortDateTimeFormats = new string[]
			{
				"d",
				"D",
				"t",
				"T",
				"f",
				"F",
				"g",
				"G",
				"M",
				"R",
				"s",
				"U",
				"Y"
			};

		public ResourceManager(IApplication app)
		{
			m_app = app;
			m_patterns = new PatternRepository(app);
		}

		/// <summary>
		/// Registers a URI scheme with WebRequest. For example, name="res" registers the prefix
		/// "res:", and its creator is a WebRequestCreator built from the element's text.
		/// </summary>
		class WebRequestConfigHandler : ConfigHandler
		{
			protected static string[] s_legalAttributes = new string[] { 
																		   "name"
																	   };

			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string key = configInfo.getAttribute("name");
				string val = configInfo.getChildText();
				// Elements without a name attribute are skipped without logging.
				if (key != null)
				{
					WebRequest.RegisterPrefix(
						key + ":", 
						new WebRequestCreator(val));
					Application.currentApp.Log.println(
						99998, 
						"Defined WebRequestHandler {0} with class type \"{1}\"", 
						key, 
						val);
				}
			}

		}

		/// <summary>
		/// Defines a SimpleMacro for each Macro element, using the element's text as the value.
		/// </summary>
		class MacroDefinitionConfigHandler : ConfigHandler
		{
			protected static string[] s_legalAttributes = new string[] { 
																		   "name"
																	   };
			ResourceManager m_resMgr;

			public MacroDefinitionConfigHandler(ResourceManager resMgr)
			{
				m_resMgr = resMgr;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkUnknownAttributes(s_legalAttributes);
				string key = configInfo.getAttribute("name");
				string val = configInfo.getChildText("");
				if (key != null)
				{
					m_resMgr.defineMacro(key, val);
					Application.currentApp.Log.println(
						99998, 
						"Defined Macro {0} with value \"{1}\"", 
						key, 
						val);
				}
			}
		}

		/// <summary>
		/// Cached by MacroFunctionFactory on first use. registerForConfig resets it to null, so a
		/// new configuration pass fetches the factory again.
		/// </summary>
		private static IClassFactory s_macroFunctionFactory = null;

		public static IClassFactory MacroFunctionFactory
		{
			get
			{
				if (ResourceManager.s_macroFunctionFactory == null)
				{
					ResourceManager.s_macroFunctionFactory = Application.currentApp.factories["MacroFunctions"];
				}
				return ResourceManager.s_macroFunctionFactory;
			}
		}

		public virtual void registerForConfig(Swaf.Config.IConfigManager config)
		{
			// Drops references held from any earlier configuration before the handlers are
			// registered again.
			s_macroFunctionFactory = null;
			WebRequestCreator.resetClassFactoryReferences();
			config.registerHandler(@"...<Macro>", new MacroDefinitionConfigHandler(this));
			config.registerHandler(@"...<WebRequestHandler>", new WebRequestConfigHandler());
			m_patterns.registerForConfig(config);
		}

		/// <summary>
		/// Runs after configuration has been read. Any macros already defined are copied into the
		/// versioning dictionary before it replaces the default one. The copy is made only when
		/// that dictionary's type differs from the current one.
		/// </summary>
		public void checkConfigStatus()
		{
			m_patterns.checkConfigStatus();

			// Check to see if a dictionary implementer has schema specified versions of 
			// macros substitution values.  If found use that for dictionary instead of
			// hashed default
			IDictionary macroDict = m_app.factories["Dictionaries"].createFromNickName("macro_versioning", new object[0]) as IDictionary;
			if (macroDict != null && macroDict.GetType() != m_simpleMacros.GetType())
			{
				foreach (DictionaryEntry de in m_simpleMacros)
				{
					macroDict[de.Key] = de.Value;
				}
				m_simpleMacros = macroDict;
			}
			// Called after the possible swap, so the function macros land in the dictionary that
			// is kept.
			pullMacroFunctions();
		}

		/// <summary>
		/// Creates one IMacro per factory entry and passes the entry's nickname as the only
		/// constructor argument. Names already present are skipped, so a configured Macro takes
		/// precedence over a function of the same name.
		/// </summary>
		protected void pullMacroFunctions()
		{
			IClassFactory cf = MacroFunctionFactory;
			foreach (DotNetClassInfo ci in cf.entries.Values)
			{
				if (!m_simpleMacros.Contains(ci.nickName))
				{
					IMacro macFunc = (IMacro)ci.create(new object[] { ci.nickName });
					m_simpleMacros[ci.nickName] = macFunc;
				}
			}
		}

		#region IResourceManager 

		public void clearTranslationCache(Swaf.BGuid.Guid translationId)
		{
			m_activeCultureMaps.put(translationId.ToString(), null);
		}

		/// <summary>
		/// With a non-built-in culture, it loads the translation list through the
		/// "getTranslationWithTexts" rule on a cache miss, then looks for an entry whose textId
		/// equals messageId. If nothing is found it falls back to defVal. For example, defVal
		/// "Total {0}" with replacement 3 gives "Total 3". A null msg is returned as is.
		/// </summary>
		public virtual string getMessage(object messageId, string defVal, params object[] replacements)
		{
			string msg = null;
			if (!UsingBuiltInCulture)
			{
				// The current culture bizobj must carry a translationId, because it is converted
				// with ToString just below.
				Swaf.BGuid.Guid tid = CurrentCulture["translationId"] as Swaf.BGuid.Guid;
				IBizObjList transMap = m_activeCultureMaps.get(tid.ToString()) as IBizObjList;
				if (transMap == null)
				{
					// The rule's result is cached even when it is null. A null result reads back
					// as a miss, so the rule runs again on the next call.
					m_activeCultureMaps.put(
						tid.ToString(), 
						transMap = (m_app.ruleMgr.execute(
							"getTranslationWithTexts", 
							tid)).CallResults as IBizObjList);
				}
				if (transMap != null)
				{
					IBizObj info = transMap.search("textId", messageId, false);
					if (info != null)
					{
						msg = info["text"].ToString();
					}
				}
			}

			// Fallback processing
			if (msg == null)
			{
				msg = defVal;
			}

			// finalize string after fallback(s).
			if (msg != null)
			{
				// String.Format runs only when replacements are given, so a message containing
				// braces but no arguments comes back untouched.
				msg = (replacements == null || replacements.Length == 0) ? 
					msg : String.Format(msg, replacements);
			}

			return msg;
		}

		public virtual string resolve(string str)
		{
			if (str == null)
			{
				return null;
			}

			return doResolve(m_simpleMacros, str, null, false);
		}


		/// <summary>
		/// Adds localMacros to the global macros through a DictionaryStack, so one call can expand
		/// names that are not defined globally.
		/// </summary>
		public virtual string resolve(string str, IDictionary localMacros)
		{
			if (str == null)
			{
				return null;
			}

			return doResolve(new DictionaryStack(localMacros, m_simpleMacros), str, null, false);
		}

		/// <summary>
		/// With onlyExceptions true, only names listed in macroExceptions are expanded. With false,
		/// every name except those listed is expanded.
		/// </summary>
		public virtual string resolve(string str, IDictionary macroExceptions, bool onlyExceptions)
		{
			if (str == null)
			{
				return null;
			}

			return doResolve(m_simpleMacros, str, macroExceptions, onlyExceptions);
		}

		public virtual string getResourceUrl(string namespaceName, string fileName)
		{
			return "";
		}

		/// <summary>
		/// Returns null when the name is absent or its entry is not an IMacro. The macro is
		/// evaluated with empty parameters.
		/// </summary>
		public virtual string getMacro(string name)
		{
			IMacro macFunc = m_simpleMacros[name] as IMacro;
			if (macFunc == null)
			{
				return null;
			}
			return macFunc.calcValue(name, "", m_simpleMacros);
		}

		public void defineMacro(string name, string val)
		{
			m_simpleMacros[name] = new SimpleMacro(val);
		}

		public virtual string getFileResourceUrl(string name, string fileName)
		{
			return "";
		}

		#endregion

		#region IPatternRepository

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
			return matches(m_patterns.getPattern(pattern).regexpObject(), target);
		}

		public virtual Match matches(Regex pattern, string target)
		{
			return pattern.Match(target);
		}

		public virtual Match contains(string pattern, string target)
		{
			return contains(m_patterns.getPattern(pattern).regexpObject(), target);
		}

		public virtual Match contains(Regex pattern, string target)
		{
			return pattern.Match(target);
		}

		public virtual Match matchesPrefix(string pattern, string target)
		{
			// Anchors the pattern so "abc" becomes "^abc". The anchored text is then the key
			// passed to the repository.
			if (pattern != null && pattern[0] != '^')
			{
				pattern = '^' + pattern;
			}

			return matchesPrefix(m_patterns.getPattern(pattern).regexpObject(), target);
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
			return split(m_patterns.getPattern(pattern).regexpObject(), target);
		}

		public virtual IList split(Regex pattern, string target)
		{
			return null;
		}

		#endregion

		#region protected helper stuff

		protected static IDictionary s_badHttpChars = new Hashtable();
		protected static IDictionary s_badXmlChars = new Hashtable();
		protected static IDictionary s_reverseBadXmlChars = new Hashtable();

		/// <summary>
		/// Text-to-replacement tables handed to Cmn.replace. For HTTP, percent signs map to empty
		/// text and spaces and ampersands map to %20 and %26. The XML tables map &amp;, &lt; and
		/// &gt; to entities and back again.
		/// </summary>
		static ResourceManager()
		{
			s_badHttpChars["%"]=""; 
			s_badHttpChars[" "]="%20"; 
			s_badHttpChars["&"]="%26"; 

			s_badXmlChars["&"]="&amp;"; 
			s_badXmlChars["<"]="&lt;"; 
			s_badXmlChars[">"]="&gt;"; 

			s_reverseBadXmlChars["&gt;"]=">"; 
			s_reverseBadXmlChars["&lt;"]="<"; 
			s_reverseBadXmlChars["&amp;"]="&"; 
		}

		public virtual string fixupForHttp(string txt)
		{
			return Cmn.replace(s_badHttpChars, txt);
		}

		public virtual string fixupForXml(string txt)
		{
			return Cmn.replace(s_badXmlChars, txt);
		}

		public virtual string fixupFromXml(string txt)
		{
			return Cmn.replace(s_reverseBadXmlChars, txt);
		}

		/// <summary>
		/// Records one expansion: the index of the opening '$', the length of the whole macro text
		/// including both '$' signs, and the replacement text with its length.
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
		/// Scans for '$' and looks for the next '$' at parenthesis depth zero. A '(' at depth zero
		/// splits the macro name from its parameters. For "$fmt(a)$": pos=0, paramStart=4 and
		/// paramStop=7, giving name "fmt" and params "a", since the length 7-4-2 drops the ')'.
		/// Each change is recorded, the string is rebuilt, and it is resolved again until a pass
		/// changes nothing.
		/// </summary>
		protected string doResolve(IDictionary workset, string rawData, IDictionary macroExceptions, bool onlyExceptions)
		{
			IList macroReplacements = new ArrayList(50); // starting est..
			string origString = rawData;
			int replaceDifferenceTotal = 0; // net total different from replaced strings to original positions.

			// Iterate forth collecting macro info.
			int dataLen = rawData.Length;
			// Replacements are recorded in increasing, non-overlapping order, which the rebuild
			// loop below depends on.
			for (int pos = 0; pos < dataLen; pos++)
			{
				if (rawData[pos] == '$')
				{
					int paramStart = -1;
					int paramStop = -1;
					int parenDepth = 0;
					for (int internpos = pos + 1; internpos < dataLen; internpos++)
					{
						if (rawData[internpos] == '(')
						{
							if (parenDepth == 0)
							{
								paramStart = internpos;
							}
							parenDepth++;
						}
						else if (rawData[internpos] == '$' && parenDepth == 0)
						{
							paramStop = internpos;
							break;
						}
						else if (parenDepth > 0 && rawData[internpos] == ')')
						{
							parenDepth--;
						}
					}

					// found end?
					if (paramStop != -1)
					{
						string macroName, rawParams;
						if (paramStart == -1)
						{
							macroName = rawData.Substring(pos + 1, paramStop - pos - 1);
							rawParams = null;
						}
						else
						{
							macroName = rawData.Substring(pos + 1, paramStart - pos - 1);
							rawParams = rawData.Substring(
								paramStart + 1, 
								paramStop - paramStart - 2);
						}

						// check exclusions
						if (   macroExceptions == null 
							|| (onlyExceptions && macroExceptions.Contains(macroName)) 
							|| (!onlyExceptions && !macroExceptions.Contains(macroName)) )
						{
							object macroDefRaw = workset[macroName];
							IMacro macDef = null;
							if (macroDefRaw is IMacro)
							{
								macDef = (IMacro)macroDefRaw;
							}
							else if (macroDefRaw != null)
							{
								macDef = new SimpleMacro(macroDefRaw.ToString());
							}
							if (macDef != null)
							{
								// resolve macro parameters, null when the macro has none.
								string resolvedMacroParams = resolve(rawParams, workset);
								string macVal = macDef.calcValue(macroName, resolvedMacroParams, workset);
								// Skips a value that is just the macro's own name inside one
								// delimiter on each side, such as "$x$" for macro x. Otherwise
								// every recursive pass would expand it again.
								if (macVal != null && (macVal.Length != (macroName.Length + 2) || macVal.Substring(1, macVal.Length - 2).CompareTo(macroName) != 0))
								{
									ReplaceOccurance replaceOcc = new ReplaceOccurance(pos, paramStop - pos + 1, macVal.Length, macVal);
									macroReplacements.Add(replaceOcc);
									replaceDifferenceTotal += replaceOcc.replaceLen - replaceOcc.paramLen;
								}
							}
							else // To avoid recursive reresolution of macros that were not defined, move onto next character
							{
								// Resumes the scan just after this '$', so its closing '$' can
								// still open another macro. In "$a$b$" with a undefined, "$b$"
								// still gets expanded.
								paramStop = pos;
							}
						}
						else
						{
							// Names excluded by macroExceptions are left in place, and scanning
							// resumes just after their '$' in the same way.
							paramStop = pos;
						}
						// After a recorded replacement the scan jumps to the closing '$', and the
						// loop increment steps past it.
						pos = paramStop;
					}
				}
			}

			// was there macro stuff in there?
			if (macroReplacements.Count > 0)
			{
				// then do replacement.
				StringBuilder newData = new StringBuilder(rawData.Length + replaceDifferenceTotal);
				// Copies the untouched text between replacements from the original string, then
				// skips each macro's paramLen characters.
				int lastPos = 0;
				foreach (ReplaceOccurance repl in macroReplacements)
				{
					int pos;
					for (pos = lastPos; pos < repl.position; pos++)
					{
						newData.Append(rawData[pos]);
					}
					newData.Append(repl.replaceText);
					lastPos = repl.position + repl.paramLen;
				}

				// finish with ending string.
				int i;
				for (i = lastPos; i < dataLen; i++)
				{
					newData.Append(rawData[i]);
				}

				// recursively resolve further.
				return doResolve(workset, newData.ToString(), macroExceptions, onlyExceptions);
			}
			else
			{
				// After all that, test for a literal environment macro
				if (origString.Equals(rawData))
				{ // the only way this is possible is for no other macros found.
					// Reached only when no macro was expanded. "$_PATH$" gives IndexOf=6, so p=4
					// and the variable name is "PATH", looked up as "path". When that variable is
					// set and non-empty, it replaces the whole string. Names of up to two
					// characters are never tried because p must exceed 2.
					if (origString.StartsWith("$_"))
					{ // then literal system environment 
						// It's an evrionment variable macro.
						int p = rawData.IndexOf("$", 2) - 2;
						if (p > 2)
						{
							string varName = rawData.Substring(2, p);
							string envVal = System.Environment.GetEnvironmentVariable(varName.ToLower());
							if (!String.IsNullOrEmpty(envVal))
							{
								rawData = envVal;
							}
						}
					}
				}
				return rawData;
			}
		}

		#endregion

		#region INLSSupport implementation

		public virtual string format(DateTime source, DateTimeFormats format)
		{
			// Formats with the session culture, falling back to the default culture and then the
			// thread culture, as chosen by UnderlyingCulture.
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

		#endregion

		#region INLSParseSupport implementation

		public virtual DateTime dateFromString(string source)
		{
			return DateTime.Parse(source, UnderlyingCulture.DateTimeFormat);
		}

		/// <summary>
		/// Returns the parsed number boxed, or null for a NumberTypes value not listed in the
		/// switch. Text that does not parse makes the standard Parse methods throw.
		/// </summary>
		public virtual object numberFromString(string source, NumberTypes type)
		{
			switch (type)
			{
                case NumberTypes.Decimal:
                {
                    return Decimal.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.Double:
                {
                    return Double.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.Float:
                {
                    return float.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.Int:
                {
                    return Int32.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.Long:
                {
                    return System.Int64.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.Short:
                {
                    return System.Int16.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.UInt:
                {
                    return System.UInt32.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.ULong:
                {
                    return System.UInt64.Parse(source, UnderlyingCulture.NumberFormat);
                }
                case NumberTypes.UShort:
                {
                    return System.UInt16.Parse(source, UnderlyingCulture.NumberFormat);
                }
			}
			return null;
		}

		/// <summary>
		/// Pairs a .NET CultureInfo, built from the "dotNetBaseCulture" field, with the culture
		/// bizobj it came from.
		/// </summary>
		protected class Culture
		{
			public CultureInfo BaseInfo;
			public IBizObj Details;

			public Culture(IBizObj details)
			{
				BaseInfo = new CultureInfo((string)details["dotNetBaseCulture"]);
				Details = details;
			}
		}

		/// <summary>
		/// Returns the session culture's bizobj, or the built-in culture when the session has none.
		/// </summary>
		public virtual IBizObj CurrentCulture
		{
			get
			{
				Culture info = ((IDictionary)Application.currentApp.sessionData)["CurrentCulture"] as Culture;
				if (info != null)
				{
					return info.Details;
				}
				return this.BuiltInCulture;
			}
			set
			{
				// Null, or a Culture whose translationId equals the built-in one, clears the
				// session entry. UsingBuiltInCulture then becomes true and getMessage skips
				// translation.
				if (value == null || (value.isKindOf("Culture") && value["translationId"].Equals(BuiltInCulture["translationId"])) )
				{
					((IDictionary)Application.currentApp.sessionData)["CurrentCulture"] = null;
				}
				else if (value.isKindOf("Culture"))
				{
					((IDictionary)Application.currentApp.sessionData)["CurrentCulture"] = 
						new Culture(value);
				}
				else
				{
					throw new GlobalizationException(String.Format("The bizobj type '{0}' is not a know type of Culture.", value.type.Name));
				}
			}
		}

		/// <summary>
		/// Application data may first hold a raw bizobj. On the first read it is wrapped in a
		/// Culture and written back, so later reads find the Culture directly. Returns null when
		/// neither is present.
		/// </summary>
		public virtual IBizObj BuiltInCulture
		{
			get
			{
				IBizObj message = null;
				Culture info = ((IDictionary)Application.globalApp.appData)["BuiltInCulture"] as Culture;
				if (info == null)
				{
					if ((message = ((IDictionary)Application.globalApp.appData)["BuiltInCulture"] as IBizObj) != null)
					{
						((IDictionary)Application.globalApp.appData)["BuiltInCulture"] = info = new Culture(message);
					}
				}
				if (info != null)
				{
					message = info.Details;
				}
				return message;
			}
		}

		public bool UsingBuiltInCulture
		{
			get
			{
				Culture info = ((IDictionary)Application.currentApp.sessionData)["CurrentCulture"] as Culture;
				return (info == null);
			}
		}

		/// <summary>
		/// Tries the session culture, then the application's "DefaultCulture", then the thread's
		/// CultureInfo.CurrentCulture. The built-in culture is not consulted here.
		/// </summary>
		protected CultureInfo UnderlyingCulture
		{
			get
			{
				Culture info = ((IDictionary)Application.currentApp.sessionData)["CurrentCulture"] as Culture;
				if (info == null)
				{
					info = ((IDictionary)Application.globalApp.appData)["DefaultCulture"] as Culture;
				}
				if (info != null)
				{
					return info.BaseInfo;
				}
				return CultureInfo.CurrentCulture;
			}
		}

		#endregion

	}
}
