/*
 * Localized string store with culture formatting. It looks up strings by key with a default and
 * substitutions, and refreshes its cache. It formats dates and numbers, and parses them from
 * strings.
 */
using System;
using Swaf.Container;
using Swaf.BizObj;

namespace Swaf.Resource.Localization
{
	public interface ILocalizationManager
	{

		string getLocalString(String key, string defaultValue, params object[] substitutions);
		void refreshCache();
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

		/// <summary>
		/// Both populate overloads name the culture, key and value fields to read from the source;
		/// one takes a list, the other a single business object.
		/// </summary>
		void populateFromBizObjList(IBizObjList source, string cultureField, string keyField, string valueField);
		void populateFromBizObj(IBizObj source, string cultureField, string keyField, string valueField);

	}

}
