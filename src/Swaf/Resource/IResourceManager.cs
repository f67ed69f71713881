/*
 * Central resource service. It provides current and built-in cultures, macro resolution in
 * strings, resource and file URLs, and localized messages. It also does culture formatting and
 * parsing, and offers regular-expression helpers keyed by pattern names or Regex objects. Text
 * escaping helpers for HTTP and XML close the list.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Swaf.Resource
{
	public interface IResourceManager
	{
		BizObj.IBizObj CurrentCulture{set;get;}
		BizObj.IBizObj BuiltInCulture{ get;}
		bool UsingBuiltInCulture{ get;}
		/// <summary>
		/// There are three resolve overloads: plain, with extra local macros, or with a macro
		/// exception map plus a flag limiting resolution to those exceptions.
		/// </summary>
		string resolve(String str);
		string resolve(String str, IDictionary localMacros);
		string resolve(String str, IDictionary macroExceptions, bool onlyExceptions);
		string getResourceUrl(String namespaceName, String fileName);
		string getMacro(string name);
		string getFileResourceUrl(string name, string fileName);
		string getMessage(object messageId, string defVal, params object[] replacements);
		string format(DateTime source, DateTimeFormats format);
		string format(short source, NumericFormats format);
		string format(int source, NumericFormats format);
		string format(long source, NumericFormats format);
		string format(double source, NumericFormats format);
		string format(float source, NumericFormats format);
		string format(decimal source, NumericFormats format);
		string format(uint source, NumericFormats format);
		string format(ulong source, NumericFormats format);
		string format(ushort source, NumericFormats format);

		DateTime dateFromString(string source);
		object numberFromString(string source, NumberTypes type);

		string generateRawPatternXml();
		/// <summary>
		/// The pattern helpers accept either a pattern string or a ready Regex; knownGoodPattern
		/// turns a pattern string into a Regex.
		/// </summary>
		Regex knownGoodPattern(String pattern);
		string patternErrorMessage(string pattern);
		/// <summary>
		/// matches, contains and matchesPrefix return a Match, replace returns the new string, and
		/// split returns an IList.
		/// </summary>
		Match matches(String pattern, string target);
		Match matches(Regex pattern, string target);
		Match contains(String pattern, string target);
		Match matchesPrefix(String pattern, string target);
		Match matchesPrefix(Regex pattern, string target);
		string replace(String pattern, string target, string literal);
		string replace(Regex pattern, string target, string literal);
		IList split(string pattern, string target);
		IList split(Regex pattern, string target);
		string fixupForHttp(string txt);
		string fixupForXml(string txt);
		string fixupFromXml(string txt);

	}
}
