/*
 * Turns an XML string into a business object list. The constructor takes the list spec from the
 * first regex group and the payload from the first extra argument, which is either an
 * IDataResponse (converted with ToString when format runs) or a raw string. With no extra
 * arguments, or a payload of any other type, format returns null.
 */
using System;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizObj;

#pragma warning disable 618

namespace Swaf.DataAccess.Messaging
{
	public class StringToBizObjDataFormatter : IDataFormatter
	{
		public StringToBizObjDataFormatter()
		{
		}

		public StringToBizObjDataFormatter(Match mr, object[] extraInfo)
		{
			if (extraInfo != null && extraInfo.Length > 0)
			{
				m_app = Application.currentApp;
				m_bizObjSpec = mr.Groups[1].Value;
				if (extraInfo[0] is IDataResponse)
				{
					m_resp = (IDataResponse)extraInfo[0];
				}
				else if (extraInfo[0] is string)
				{
					m_rawString = (string)extraInfo[0];
				}
			}
		}

		public object format()
		{
			IBizObjList bizObj = null;

			if (m_resp != null || m_rawString != null)
			{
				try
				{
					if (m_resp != null)
					{
						m_rawString = m_resp.ToString();
					}

					bizObj = m_app.bizObjMgr.createSource(SourceType.XmlString, m_rawString).
						getList(m_bizObjSpec, m_bizObjSpec);
				}
				catch (Exception err)
				{
					throw err;
				}
			}

			return bizObj;
		}

		protected string m_bizObjSpec;
		protected IApplication m_app;
		protected IDataResponse m_resp;
		protected string m_rawString;
	}
}
