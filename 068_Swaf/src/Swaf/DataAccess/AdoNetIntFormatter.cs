/*
 * Reads one column value from the next row of a data response's reader. The constructor takes the
 * column name from the first capture group of the match and the response from the first extra-info
 * item. format advances the reader one row and returns that column, or null when there is no
 * reader or no further row; any failure is rethrown as DataFormatException.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Data;

namespace Swaf.DataAccess
{
	public class AdoNetIntFormatter : IDataFormatter
	{
		public AdoNetIntFormatter(Match mr, object[] extraInfo)
		{
			if (extraInfo != null &&
				extraInfo.Length > 0 &&
				extraInfo[0] is AdoNetDataResponse)
			{
				m_resp = (AdoNetDataResponse)extraInfo[0];
				m_app = Swaf.Application.currentApp;

				m_intColName = mr.Groups[1].Value;
			}
		}

		public object format()
		{
			object val = null;

			try
			{
				IDataReader rdr = m_resp.Reader;

				if (rdr != null && rdr.Read())
				{
					val = rdr.GetValue(rdr.GetOrdinal(m_intColName));
				}
			}
			catch (Exception e)
			{
				throw new DataFormatException("int", m_intColName, e);
			}

			return val;
		}

		protected AdoNetDataResponse m_resp;
		protected string m_intColName;
		protected Swaf.IApplication m_app;
	}
}
