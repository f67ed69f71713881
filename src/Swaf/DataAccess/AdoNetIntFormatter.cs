using System;
using System.Data;
using System.Text.RegularExpressions;

namespace Swaf.DataAccess
{
	/// <summary>
	/// A simple formatter that will format database results into an int
	/// 
	/// %i[columnposition or columnname]
	/// 
	/// where int is the desired return value
	/// </summary>
	public class AdoNetIntFormatter : IDataFormatter
	{
		protected AdoNetDataResponse m_resp;
		protected string m_intColName;
		protected IApplication m_app;

		public AdoNetIntFormatter(Match mr, object[] extraInfo)
		{
			if( extraInfo != null && extraInfo.Length > 0 && extraInfo[0] is AdoNetDataResponse)
			{
				m_resp = (AdoNetDataResponse)extraInfo[0];
				m_app = Application.currentApp;
				m_intColName = mr.Groups[1].Value;
			}
		}

		/// <summary>
		/// returns the int of the column spec'd from the datareader
		/// </summary>
		/// <returns>int column value</returns>
		public object format()
		{
			// Stays null when the reader is null or has no rows left.
			object intValue = null;

			try
			{
				IDataReader reader = m_resp.Reader;

				// if I got data back, format it
				if( reader != null && reader.Read())
				{
					// Reads only the next row; the value is returned as the provider's boxed type
					// with no conversion to int, and DBNull passes through unchanged.
					intValue = reader.GetValue(reader.GetOrdinal(m_intColName));
				}
			}
			catch(Exception e)
			{
				// Any failure, including an unknown column name, is rethrown as
				// DataFormatException carrying the column name.
				throw new DataFormatException("int", m_intColName, e);
			}
			return intValue;
		}
	}
}
