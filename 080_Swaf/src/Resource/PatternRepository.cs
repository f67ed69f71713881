namespace Swaf.Resource
{
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf;
using Swaf.Config;
using Swaf.Logging;

    /// <summary>
    /// Manages a set of pattern strings and their compiled regular expressions.
    /// Patterns may use configured keywords of the form {keyword}, which are
    /// expanded into prefix and suffix regular expression parts when the pattern is parsed.
    /// </summary>
    public class PatternRepository : Swaf.Config.IConfigPartner
    {
        /// <summary>PatternRepository complexity constant indicating 0-or-more occurrances, possibly expressed as an "*". </summary>public const int LOOPABLE = 0;
        /// <summary>PatternRepository complexity constant indicated 2+ sequential occurrances.</summary>public const int SEQUENCE = 1;
        /// <summary>PatternRepository complexity constant indicated 1 of the alternative occurrances.</summary>public const int ALTERNATION = 2;
        /// <summary>PatternRepository complexity constant indicating there is no difference between alternatives.</summary>public const int NONE = 3;
        /// <summary>PatternRepository complexity constant indicated 1-or-more occurrances, possibly expressed as a "+".</summary>public const int ANY = 4;
        /// <summary>
        /// Exception thrown when a pattern cannot be compiled for any reason.
        /// </summary>
        [Serializable()]
        public class BadPattern : BaseException
        {
            /// <summary>Constructs a new BadPattern msg that logs the exception to the default error log (level 99999).</summary>public BadPattern (string message) : base (message) {Application.currentApp.Log.println (99999, "Throwing " + this);}
            /// <summary>Constructs a new BadPattern msg that logs the exception to the default error log (level 99999).</summary>public BadPattern (string message, Exception innerException) : base (message, innerException) {Application.currentApp.Log.println (99999, "Throwing " + this);}
            /// <summary>Constructs a new BadPattern with the indicated serialization.</summary>
            public BadPattern (SerializationInfo info, StreamingContext context) : base (info, context) {}
            }

        /// <summary>
        /// Information about one pattern, along with its associated compiled regexp.
        /// </summary>
        public class Pattern
            {
            /// <value>The enclosing repository of this pattern.</value>
            protected PatternRepository m_rep;

            /// <value>The uncompiled pattern.</value>
            protected internal string pattern_;

            /// <value>The regexp string that this pattern compiles to.</value>
            protected internal string regexpString_;

            /// <value>The compiled regexp corresponding to this pattern.</value>
            protected internal Regex regexpObject_;

            /// <value>The complexity of the match.</value>
            protected internal int complexity_;

            /// <summary>
            /// Create a pattern.
            /// </summary>
            /// <param name="pat">The pattern itself.</param>
            protected internal Pattern (PatternRepository rep, string pat)
                {
                // The parse runs here, so a malformed pattern throws BadPattern from the
                // constructor and getPattern never caches it.
                m_rep = rep;
                pattern_ = pat;
                Parser parser = new Parser (rep, pattern_);
                complexity_ = parser.consumePattern (m_rep);
                regexpString_ = parser.dest.ToString();
                }

            /// <summary>
            /// Creates a pattern from an already expanded regexp.
            /// </summary>
            /// <param name="rep">The repository in which this pattern will be created.</param>
            /// <param name="pattern">The pattern for the pattern.</param>
            /// <param name="regex">The regexp that results from the pattern.</param>
            /// <param name="complexity">The complexity of the resulting regexp.</param>
            public Pattern (PatternRepository rep, string pattern, string regex, int complexity)
                {
                m_rep = rep;
                pattern_ = pattern;
                complexity_ = complexity;
                regexpString_ = regex;
                }

            /// <summary>
            /// Compiles the pattern not until needed.
            /// </summary>
            protected void createPattern()
                {
                // Compilation is deferred until regexpObject() is first called, so a pattern that
                // parses but yields an invalid regex only fails at that point, not when it is
                // registered.
                regexpObject_ = m_rep.compileRegexp (regexpString_);
                }

            /// <value>The unexpanded, uncompiled, raw regular expression for this pattern object.</value>
            public virtual string pattern() {return pattern_;}

            /// <value>The expanded, but not Regex object, regular expression for this pattern.</value>
            public virtual string regexpString() {return regexpString_;}

            /// <value>Checks for a compiled form of this pattern, compiles it
            ///          if not, and then provides it.</value>
            public virtual Regex regexpObject() {if (regexpObject_ == null) createPattern(); return regexpObject_;}

            /// <value>Returns the complexity state of this pattern.</value>
            public virtual int complexity() {return complexity_;}
            }

        /// <summary>
        /// Information about one keyword, along with the pieces of its associated compiled regexp.
        /// </summary>
        public class Keyword : IComparable
            {
            /// <value>The enclosing repository of this pattern.</value>
            protected PatternRepository m_rep;

            /// <value>The uncompiled pattern keyword itself.</value>
            protected string m_keyword;

            /// <value>The compiled pattern keyword.</value>
            protected Regex m_keywordRegexp;

            /// <value>The regexp prefix that should proceed this matching pattern.</value>
            internal string prefixRegexp;

            /// <value>The regexp suffix that should follow this matching pattern.</value>
            internal string suffixRegexp;

            /// <value>The complexity of the match.</value>
            internal int complexity;

            /// <value>The child type of this match.</value>
            internal int childType;

            /// <summary>
            /// Create a keyword.
            /// </summary>
            /// <param name="keyword">The keyword itself.</param>
            protected internal Keyword (PatternRepository rep, string keyword, string prefixRegexp, string suffixRegexp, int childType, int complexity)
                {
                m_rep = rep;
                m_keyword = keyword;
                this.prefixRegexp = prefixRegexp;
                this.suffixRegexp = suffixRegexp;
                this.childType = childType;
                this.complexity = complexity;
                }

            /// <value>Creates the regexp version of the keyword if needed.</value>
            public Regex keywordRegexp {get {if (m_keywordRegexp == null) {m_keywordRegexp = m_rep.compileRegexp (m_keyword);} return m_keywordRegexp;}}

            /// <summary>
            /// Orders keywords by their keyword text in descending order.
            /// </summary>
            public int CompareTo (object obj)
                {int comp = string.Compare (m_keyword, ((Keyword)obj).m_keyword);
                // string.Compare is inverted here so that List.Sort yields descending keyword
                // text; results other than -1, 0 or 1 are treated as equal.
                if (comp == 1) return -1; else if (comp == -1) return 1; else return 0;}
            } // End of class Keyword.

        /// <summary>
        /// Keeps track of parsing a single pattern, holding together all
        /// intermediate information about it.
        /// </summary>
        public class Parser
            {
            /// <value>The enclosing repository of this pattern.</value>
            protected PatternRepository m_rep;

            /// <value>The source string for the pattern as passed in initially.</value>
            protected internal string src;

            /// <value>The current position being processed.</value>
            protected internal int pos;

            /// <value>The end of the parsed string.</value>
            protected internal int end;

            /// <value>where the generated regex is being written, character by character, during this parse.</value>
            protected internal StringBuilder dest;

            /// <summary>
            /// Creates a parser for the indicated pattern string.
            /// </summary>
            /// <param name="rep">The repository holding all active compilations of patterns.</param>
            /// <param name="src">The pattern string itself.</param>
            public Parser (PatternRepository rep, string src)
                {
                m_rep = rep; this.src = src; end = src.Length; pos = 0; dest = new StringBuilder();
                }

            #region Parsing and Compiling Methods

            /// <summary>Parses the whole pattern as an alternation.</summary>
            public virtual int consumePattern (PatternRepository rep)
                {int complexity = consumeAlternation (rep);
                // Anything left after the top-level alternation can only be a stray ')' or '}',
                // because those are the only characters that stop consumeSequence.
                if (pos < end) error ("Unexpected '" + src[pos] + "'");
                return complexity;}

            /// <summary>
            /// Consumes an alternation.  That is, a list of sequences with "|" symbols between them.
            /// </summary>
            /// <param name="rep"></param>
            /// <returns></returns>
            protected internal virtual int consumeAlternation (PatternRepository rep)
                {int complexity = consumeSequence (rep);
                // Any '|' at this level makes the whole result ALTERNATION, whatever the branches
                // returned.
                while (pos < end && src[pos] == '|' )
                    {complexity = ALTERNATION;
                    pos++;
                    dest.Append ('|');
                    consumeSequence (rep);}
                return complexity;}

            /// <summary>
            /// Consumes the sequence.  That is, a list of atoms with no punctuation between them.
            /// </summary>
            /// <param name="rep"></param>
            /// <returns></returns>
            protected internal virtual int consumeSequence (PatternRepository rep)
                {int outerComplexity = LOOPABLE; int count = 0;
                while (pos < end && src[pos] != '|' && src[pos] != ')' && src[pos] != '}')
                    {outerComplexity = Math.Max (outerComplexity, consumeAtom (rep));
                    count++;}
                // Two or more plain atoms become SEQUENCE, so a quantifier applied to them needs a
                // group; a single atom stays LOOPABLE.
                if (count >= 2 && outerComplexity == LOOPABLE) outerComplexity = SEQUENCE;
                return outerComplexity;}

            /// <summary>
            /// Consumes an atom: a group, a {keyword}, an escaped meta character or a plain character.
            /// </summary>
            /// <param name="rep"></param>
            /// <returns></returns>
            protected internal virtual int consumeAtom (PatternRepository rep)
                {int complexity = LOOPABLE;
                char ch = src[pos++];
                switch (ch)
                    {
                case '(': dest.Append ('('); consumeAlternation (rep); dest.Append (')'); consumeChar (')'); break;
                case '{':
                    // The input position and output length are saved so a failed keyword match can
                    // be rolled back in full before the retry.
                    int outerPos = pos, outerLen = dest.Length;
                    try {complexity = consumeKeyword (rep); consumeChar ('}');}
                    catch (Exception)
                        {pos = outerPos; dest.Length = outerLen;
                        // Retry once with the keywords sorted.
                        rep.sortKeywords();
                        // This is the only retry; if it fails again, the exception goes to the
                        // caller.
                        complexity = consumeKeyword (rep);
                        consumeChar ('}');}
                    break;
                // These are regex metacharacters that carry no pattern meaning here, so they are
                // escaped to match literally; '(' , '|', '{' and ')' are the pattern's own syntax.
                case '$': case '*': case '+': case '.': case '?': case '[': case '\\': case ']': case '^':
                    dest.Append ('\\').Append (ch); break;
                // This cannot be reached from consumeSequence, which stops on these characters
                // before calling consumeAtom.
                case ')': case '|': case '}': error ("internal error in consumeAtom(rep)", pos - 1); break;
                default: dest.Append (ch); break;
                } // end of switch.
                return complexity;}

            /// <summary>
            /// Consumes the longest matching keyword and writes its expansion.
            /// </summary>
            protected internal virtual int consumeKeyword (PatternRepository rep)
                {Keyword bestKeyword = null; int bestMatch = -1; string n = null, m = null;
                // The keyword regexes are matched against the rest of the source and must match at
                // index 0. On equal lengths the later keyword wins, because the test is >=.
                string targetStr = src.Substring (pos);
                foreach (Keyword keyword in rep.m_keywords)
                    {Regex regex = keyword.keywordRegexp; Match match = regex.Match (targetStr);
                    if (match.Success && match.Index == 0)
                        if (match.Length >= bestMatch) {bestKeyword = keyword; bestMatch = match.Length; n = match.Groups[1].Value; m = match.Groups[2].Value;}
                    }
                if (bestKeyword == null) error ("Unknown {keyword}", pos - 1);
                // A zero-length match would leave pos where it is, so the keyword could not make
                // progress.
                if (bestMatch == 0) error ("Keyword \\{" + bestKeyword.keywordRegexp.ToString() + "\\} matches zero characters", pos - 1);
                pos += bestMatch;
                int startOfComposite = dest.Length;
                dest.Append (bestKeyword.prefixRegexp);
                string suffixRegexp = bestKeyword.suffixRegexp;
                // Only suffixes that start with a quantifier get the literal n and m replaced by
                // the captured groups 1 and 2, then are reduced to short form. For example "{0,}"
                // becomes "*" and "{1}" becomes "".
                if (suffixRegexp != null && suffixRegexp.Length >= 1 && "{?+*".IndexOf (suffixRegexp [0]) >= 0)
                    {suffixRegexp = Cmn.replaceOneLiteral (suffixRegexp, "n", n);
                    suffixRegexp = Cmn.replaceOneLiteral (suffixRegexp, "m", m);
                    suffixRegexp = Cmn.replaceOneLiteral (suffixRegexp, "{0,1}", "?");
                    suffixRegexp = Cmn.replaceOneLiteral (suffixRegexp, "{0,}", "*");
                    suffixRegexp = Cmn.replaceOneLiteral (suffixRegexp, "{1,}", "+");
                    suffixRegexp = Cmn.replaceOneLiteral (suffixRegexp, "{1}", "");} // Canonicalize that.
                if (bestKeyword.suffixRegexp == null) {}
                else if (bestKeyword.prefixRegexp.Equals ("[") || bestKeyword.prefixRegexp.Equals ("[^")) // Since a fair number of words are single character matches.
                    {char[] keys = n.ToCharArray();
                    Array.Sort (keys);
                    for (int i = 0; i < keys.Length; )
                        {char first = keys[i++]; char last = first;
                        // Extends the run while each following character is exactly one code point
                        // higher than the last.
                        for (; i < keys.Length && keys[i] == last + 1; last = keys[i++]) {}
                        string firstStr, lastStr;
                        switch (first)
                            { case '[': case ']': case '\\': case '^': case '-': firstStr = "\\" + first; break; default: firstStr = "" + first; break;}
                        switch (last)
                            { case '[': case ']': case '\\': case '^': case '-': lastStr = "\\" + last; break; default: lastStr = "" + last; break;}
                        // A dash is written only for runs of three or more characters; a run of
                        // two is written as its two characters.
                        dest.Append (firstStr); if (last > first + 1) dest.Append ('-'); if (last != first) dest.Append (lastStr);
                        }
                    }
                else if (suffixRegexp.Equals ("regexp")) suffixRegexp = m;
                else if (bestKeyword.childType != NONE)
                    {int outerPos = dest.Length;
                    // The keyword's child is parsed as a nested alternation up to the closing '}',
                    // which the caller then consumes.
                    int cplxty = consumeAlternation (rep);
                    int endOfComposite = dest.Length;
                    int lenOfComposite = endOfComposite - outerPos;
                    // Length 2 is a single plain character and length 3 is a backslash-escaped
                    // one; only these single-character children are looked up in the loop
                    // optimizations.
                    if (lenOfComposite == 2 || (lenOfComposite == 3 && dest[endOfComposite - 3] == '\\'))
                        {string find = "(?:x" + dest [endOfComposite - 1] + ")" + suffixRegexp;
                        string replace = (string) rep.loopOptimizations_[find];
                        if (replace != null)
                            {dest.Remove (endOfComposite - 1, 1);
                            dest.Insert (endOfComposite - 1, replace.Substring (1));
                            cplxty = LOOPABLE;
                            suffixRegexp = "";}
                        } // Only if that composite was just two or three long is what we are interested in.
                    // Children that are more than a single atom are grouped so the suffix
                    // quantifier applies to the whole child.
                    if (bestKeyword.childType == LOOPABLE && cplxty > 0)
                        dest.Insert (outerPos, "(?:").Append (')');
                    } // end of else if (bestKeyword.childType != NONE).
                if (suffixRegexp != null) dest.Append (suffixRegexp);
                // A keyword whose result is ALTERNATION or higher is wrapped in a non-capturing
                // group and reported as LOOPABLE (0), so the result combines as one atom.
                if (bestKeyword.complexity >= 2) {dest.Insert (startOfComposite, "(?:").Append (')'); return 0;}
                return bestKeyword.complexity;}

            /// <summary>
            /// Consumes a specified expected character.
            /// </summary>
            /// <param name="c">The character to look for.</param>
            protected internal void consumeChar (char c)
                {if (pos < end && src[pos] != c) error ("Expected '" + c + "'"); pos++;}

            /// <summary>
            /// Consumes a specified expected character only if it exists.
            /// </summary>
            /// <param name="c">The character to look for.</param>
            /// <returns></returns>
            protected internal bool consumeCharIfMatches (char c)
                {if (pos < end && src[pos] == c) {pos++; return true;} return false;}

            /// <summary>
            /// Generate an exception that says the pattern is bad for the indicated reason.
            /// </summary>
            /// <param name="details">The details of the reason why the error occurred.</param>
            protected internal virtual void error (string details) {error (details, pos);}

            /// <summary>
            /// Generate an exception that says the pattern is bad for the indicated reason.
            /// </summary>
            /// <param name="details">The details of the reason why the error occurred.</param>
            protected internal virtual void error (string details, int pos)
                {string str = details + " at " + (pos >= end ? "end of" : "/" + src.Substring (pos, end - pos) + "/ in") + " pattern /" + src + "/";
                throw new BadPattern (str);}
            #endregion
            } // End of class Parser.

        #region Class Members and IConfigPartner Interface

        /// <summary>
        /// This keeps track of all currently registered patterns as Pattern(Object)s.
        /// Maps pattern strings as dictionary keys to the objects.
        /// </summary>
        protected internal IDictionary patterns_;

        /// <summary>
        /// This keeps track of the order of registration of Keyword(Object)s, an ordered
        /// set of keyword definitions.
        /// </summary>
        protected internal ArrayList m_keywords;

        /// <value>The application this repository belongs to.</value>
        protected IApplication m_app;

        /// <summary>
        /// Register this configuration partner's handlers.
        /// </summary>
        /// <param name="cm">The configuration manager that receives the registration for this partner.</param>
        public virtual void registerForConfig (IConfigManager cm)
            {
            // Each handler is bound to an element path in the configuration; these patterns are
            // registered here together.
            cm.registerHandler ("...<PatternConfig> <LoopOptimization>", new AnonymousClassConfigHandler (this));
            cm.registerHandler ("...<PatternConfig> <Composite>",
                new AnonymousClassConfigHandler1 (this));
            cm.registerHandler ("...<PatternConfig> <Keyword>",
                new AnonymousClassConfigHandler2 (this));
            cm.registerHandler ("...<PatternRepositoryNoise>",
                new AnonymousClassConfigHandler3 (this));
            cm.registerHandler ("...<PatternConfig> <RawPattern>", new RawPatternConfigHandler(this));
            cm.registerHandler ("...<PatternConfig> <RawKeyword>", new RawKeywordConfigHandler(this));
            }

        public void checkConfigStatus() {}

        private class RawPatternConfigHandler : ConfigHandler
            {
            public RawPatternConfigHandler(PatternRepository rep)
                {m_rep = rep;}
            private PatternRepository m_rep;
            protected static string[] s_legalAttributes = {"pattern", "regex", "complexity"};
            public override void executeBefore (IConfigElement configInfo)
                {configInfo.checkIllegalAttributes(s_legalAttributes);
                 // int.Parse throws if the complexity attribute is missing or not numeric.
                 m_rep.registerRawPattern (configInfo.getAttribute ("pattern"), configInfo.getAttribute ("regex"), int.Parse (configInfo.getAttribute ("complexity")));
                }
            }
        private class RawKeywordConfigHandler : ConfigHandler
            {
            public RawKeywordConfigHandler(PatternRepository rep)
                {m_rep = rep;}
            private PatternRepository m_rep;
            protected static string[] s_legalAttributes = {"keyword", "prefix", "suffix", "childType", "complexity"};
            public override void executeBefore (IConfigElement configInfo)
                {configInfo.checkIllegalAttributes(s_legalAttributes);
                 m_rep.registerRawKeyword (configInfo.getAttribute ("keyword"), configInfo.getAttribute ("prefix"), configInfo.getAttribute ("suffix"), int.Parse (configInfo.getAttribute ("childType")), int.Parse (configInfo.getAttribute ("complexity")));
                }
            }

        internal void registerRawPattern (string pattern, string regex, int complexity)
            {patterns_[pattern] = new Pattern(this, pattern, regex, complexity);
            }

        internal void registerRawKeyword (string keyword, string prefix, string suffix, int childType, int complexity)
            {m_keywords.Add (new Keyword (this, keyword, prefix, suffix, childType, complexity));
            }

        /// <summary>
        /// Writes the patterns and keywords in the repository as an xml string
        /// for debugging and development purposes.
        /// </summary>
        public string generateRawPatternXml()
            {StringWriter strWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter (strWriter);
            writer.WriteStartElement ("PatternConfig");
            foreach (Pattern pattern in patterns_.Values)
                {writer.WriteStartElement ("RawPattern");
                writer.WriteAttributeString ("pattern", pattern.pattern());
                writer.WriteAttributeString ("regex", pattern.regexpString());
                writer.WriteAttributeString ("complexity", pattern.complexity().ToString());
                writer.WriteEndElement();
                }
            foreach (Keyword keyword in m_keywords)
                {writer.WriteStartElement ("RawKeyword");
                // keywordRegexp is compiled at this point if it was not before, which can throw
                // BadPattern.
                writer.WriteAttributeString ("keyword", keyword.keywordRegexp.ToString());
                writer.WriteAttributeString ("prefix", keyword.prefixRegexp);
                writer.WriteAttributeString ("suffix", keyword.suffixRegexp);
                writer.WriteAttributeString ("childType", keyword.childType.ToString());
                writer.WriteAttributeString ("complexity", keyword.complexity.ToString());
                writer.WriteEndElement();
                }
            writer.WriteEndElement();
            return strWriter.ToString();
            }

        /// <summary>
        /// Returns a compiled pattern object for the pattern, or the "dummy" pattern
        /// if the pattern cannot be compiled.
        /// </summary>
        /// <param name="pattern">
        /// The pattern whose compiled regular expression is wanted.
        /// </param>
        /// <returns>
        /// The compiled regular expression, the "dummy" one, or null if neither compiles.
        /// </returns>
        public Regex knownGoodPattern (string pattern)
            {try {return getPattern (pattern).regexpObject();}
            catch (Exception e) {Application.currentApp.Log.println (99999, "PatternRepository.knownGoodPattern(): " + e);}
            // The fallback depends on a pattern keyed "dummy" that compiles; if it does not, null
            // is returned.
            try {return getPattern ("dummy").regexpObject();}
            catch (Exception e) {Application.currentApp.Log.println (99999, "PatternRepository.knownGoodPattern(): can't even compile \"dummy\": " + e);}
            return null;}

        /// <summary>
        /// Returns the error message of the pattern, or null if it parses.
        /// </summary>
        public string patternErrorMessage (string pattern)
            {try {getPattern (pattern);}
            catch (BadPattern e) {return e.Message;}
            return null;}

        /// <summary>
        /// Returns the repository's pattern's Pattern value and parsing it if needed.
        /// </summary>
        /// <param name="pattern">
        /// The pattern for which we want to retrieve the Pattern object.
        /// </param>
        /// <returns>
        /// The Pattern object.
        /// </returns>
        public Pattern getPattern (string pattern)
            {Pattern compiledPattern = (Pattern) patterns_[pattern];
            // Failed parses are not cached, so the same bad pattern is parsed again on every call.
            if (compiledPattern == null) {compiledPattern = new Pattern (this, pattern); patterns_[pattern] = compiledPattern;}
            return compiledPattern;}

        /// <summary>
        /// Registers a composite keyword in the repository.
        /// </summary>
        /// <param name="keywordRegexp">The regular expression that matches this keyword.</param>
        /// <param name="prefixRegexp">The regular expression written before the keyword's content.</param>
        /// <param name="suffixRegexp">The regular expression written after the keyword's content.</param>
        public void registerComposite (string keywordRegexp, string prefixRegexp, string suffixRegexp, int childType, int complexity)
            {m_keywords.Add (new Keyword (this, keywordRegexp, prefixRegexp, suffixRegexp, childType, complexity));}

        /// <summary>Sorts the registered keywords.</summary>public void sortKeywords () {m_keywords.Sort();}

        /// <summary>
        /// Registers a simple keyword pattern.
        /// </summary>
        /// <param name="keywordPattern">The element that will be introduced by this simple keyword pattern.</param>
        /// <param name="replacePattern">The pattern to be matched by that keyword.</param>
        /// <param name="throwOnError">Throw bad pattern exceptions or quietly ignore the pattern.</param>
        public string registerSimple (string keywordPattern, string replacePattern, bool throwOnError)
            {try
                {Pattern keywordPatternPattern = getPattern (keywordPattern);
                Pattern replacePatternPattern = getPattern (replacePattern);
                // A simple keyword has no suffix and child type NONE, so consumeKeyword writes its
                // prefix only. The stored text is the already expanded regex of both patterns.
                m_keywords.Add (new Keyword (this, keywordPatternPattern.regexpString(), replacePatternPattern.regexpString(), null, NONE, replacePatternPattern.complexity()));
                }
            catch (BadPattern e) {if (throwOnError) throw e; else return e.Message;}
            return null;}

        /// <summary>
        /// Compiles the actual regexp or throws an exception if it cannot.
        /// </summary>
        /// <param name="regexp"></param>
        /// <returns></returns>
        internal Regex compileRegexp (string regexp)
            {Regex regexpPattern = null;
            try {regexpPattern = new Regex (regexp);}
            catch (ArgumentException e)
                {Application.currentApp.Log.println (-1, "Unexpected regexp error: regexp=/" + regexp + "/; error=" + e.Message);
                throw new BadPattern ("Regexp/" + regexp + "/: " + e.Message);}
            return regexpPattern;}
        #endregion

        #region Preconfigured Repository
        /// <value>Maps complexity names to complexities.</value>
        protected internal IDictionary complexityMap_ = new Hashtable();

        /// <value>Set to true if we want noise about pattern repository keyword match trials and successes.</value>
        protected internal bool noisy = false;

        /// <value>Maps loop forms to their optimized replacements.</value>
        protected internal IDictionary loopOptimizations_ = new Hashtable();

        /// <summary>
        /// Simple constructor loads you with an empty pattern repository.
        /// </summary>
        public PatternRepository (IApplication app)
            {m_app = app;
            m_keywords = new ArrayList();
            patterns_ = new Hashtable();}

        protected internal class AnonymousClassConfigHandler : ConfigHandler
        {
            private PatternRepository enclosingInstance;
            public AnonymousClassConfigHandler(PatternRepository enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }
            protected static string[] s_legalAttributes = {"what"};
            public override void executeBefore (IConfigElement configInfo)
                {configInfo.checkIllegalAttributes(s_legalAttributes);
                string what = configInfo.getAttribute ("what");
                string loopHack = configInfo.getChildText();
                enclosingInstance.loopOptimizations_[what] = loopHack;
                }
        }
        protected internal class AnonymousClassConfigHandler1 : ConfigHandler
        {
            private PatternRepository enclosingInstance;
            public AnonymousClassConfigHandler1(PatternRepository enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }
            protected static string[] s_legalAttributes = {"name", "pre", "post", "child", "result"};
            public override void executeBefore (IConfigElement configInfo)
                {if (enclosingInstance.complexityMap_.Count == 0)
                    {enclosingInstance.complexityMap_["none"] = NONE;
                    enclosingInstance.complexityMap_["atom"] = LOOPABLE;
                    enclosingInstance.complexityMap_["loop"] = LOOPABLE;
                    enclosingInstance.complexityMap_["loopable"] = LOOPABLE;
                    enclosingInstance.complexityMap_["seq"] = SEQUENCE;
                    enclosingInstance.complexityMap_["sequence"] = SEQUENCE;
                    enclosingInstance.complexityMap_["alt"] = ALTERNATION;
                    enclosingInstance.complexityMap_["alternation"] = ALTERNATION;
                    enclosingInstance.complexityMap_["any"] = ANY;}
                configInfo.checkIllegalAttributes(s_legalAttributes);
                string name = configInfo.getAttribute ("name"),
                    pre = configInfo.getAttribute ("pre"),
                    post = configInfo.getAttribute ("post"),
                    child = configInfo.getAttribute ("child"),
                    result = configInfo.getAttribute ("result");
                // An unknown or missing name makes the Hashtable return null, and the unboxing
                // cast then throws NullReferenceException before the checks below run.
                int childNum = (int) enclosingInstance.complexityMap_[child],
                    resultNum = (int) enclosingInstance.complexityMap_[result];
                if (childNum != NONE && childNum != LOOPABLE && childNum != ANY) xmlError (configInfo.Context, "child=\"" + child + "\": expected 'none' or 'atom' or 'any'");
                if (resultNum != LOOPABLE && resultNum != SEQUENCE && resultNum != ALTERNATION) xmlError (configInfo.Context, "result=\"" + result + "\": expected 'atom' or 'seq' or 'alt'");
                if (name.StartsWith ("{")) xmlError (configInfo.Context, "name=\"" + name + "\": must be a regexp, not of the form \"{...}\"");
                try {enclosingInstance.registerComposite (name, pre, post, childNum, resultNum);}
                catch (BadPattern e) {xmlError (configInfo.Context, e.Message, e);}
                }
        }
        protected internal class AnonymousClassConfigHandler2 : ConfigHandler
        {
            private PatternRepository enclosingInstance;
            public AnonymousClassConfigHandler2(PatternRepository enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }
            protected static string[] s_legalAttributes = {"name", "extra", "HACK"};
            public override void executeBefore (IConfigElement configInfo)
                {configInfo.checkIllegalAttributes(s_legalAttributes);
                string name = configInfo.getAttribute ("name");
                string extra = configInfo.getAttribute ("extra");
                string replace = configInfo.getAttribute ("HACK");
                if (replace == null) replace = configInfo.getChildText();
                // Unless extra is given, names beginning "{optional-" or "{not-" get no derived
                // forms; all other names get the plural, optional and not- forms.
                if (extra == null) extra = name.StartsWith ("{optional-") || name.StartsWith ("{not-") ? "false" : "true";
                if (replace == null) replace = "";
                if (!name.StartsWith ("{") || !name.EndsWith ("}")) xmlError (configInfo.Context, "name=\"" + name + "\": must be of the form \"{...}\"");
                // Strips the surrounding braces. For example "{digit}" becomes "digit".
                name = name.Substring (1, name.Length - 1 - 1);
                try
                    {enclosingInstance.registerSimple (name, replace, true);
                    if (bool.Parse (extra))
                        {enclosingInstance.registerSimple (name + "s", "{1+ " + replace + "}", false);
                        enclosingInstance.registerSimple ("optional-" + name + "s", "{0+ " + replace + "}", false);
                        enclosingInstance.registerSimple ("optional-" + name, "{0-1 " + replace + "}", false);
                        enclosingInstance.registerSimple ("not-" + name, "{not " + replace + "}", false);
                        }}
                catch (BadPattern e) {xmlError (configInfo.Context, e.Message, e);}
                }
        }
        protected internal class AnonymousClassConfigHandler3 : ConfigHandler
        {
            private PatternRepository enclosingInstance;
            public AnonymousClassConfigHandler3(PatternRepository enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }
            protected static string[] s_legalAttributes = {"noisy"};
            public override void executeBefore (IConfigElement configInfo)
                {configInfo.checkIllegalAttributes(s_legalAttributes);
                enclosingInstance.noisy = bool.Parse (configInfo.getAttribute ("noisy"));
                }
        }
        #endregion
    } // End of class PatternRepository.
} // End of namespace Swaf.Resource.
