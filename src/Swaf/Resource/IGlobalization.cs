/*
 * Culture-aware text handling with a settable current culture held as a business object. It
 * translates by key, with a default and replacements. It formats dates, and every built-in integer
 * and floating type, by a NumericFormats choice. It parses a date, or a number of a chosen
 * NumberTypes, from a string.
 */
using System;

namespace Swaf.Resource
{

	public interface IGlobalization
	{
		BizObj.IBizObj CurrentCulture{set;get;}
		string translate(string textKey, string defVal, params object[] replacements);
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
	}

}
