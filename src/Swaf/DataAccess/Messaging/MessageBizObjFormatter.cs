/*
 * Turns a messaging response into business objects. The regex-driven constructor captures the
 * response and the spec of the business object. format then decrypts marked text and parses it,
 * either as rule-call results or as an XML list.
 */
using System;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizObj;
using Swaf.DataAccess;

namespace Swaf.DataAccess.Messaging
{
	public class MessageBizObjFormatter : IDataFormatter
	{
		protected string m_bizObjSpec;
		
		protected IApplication m_app;
		protected MessagingDataResponse m_resp = null;

		public MessageBizObjFormatter()
		{
		}

		public MessageBizObjFormatter(Match mr, object[] extraInfo)
		{
			// Only a MessagingDataResponse in the first extra slot arms the formatter; otherwise
			// m_resp stays null and format returns null.
			if (extraInfo!=null && extraInfo.Length>0 && extraInfo[0] is MessagingDataResponse) 
			{
				m_resp = (MessagingDataResponse)extraInfo[0];
				m_app = Application.currentApp;
				m_bizObjSpec = mr.Groups[1].Value;
			}
		}

		public object format()
		{
			IBizObjList list = null;
			if(m_resp != null) 
			{
				string text = m_resp.getText();
				text = Swaf.Messaging.MessagingSystemBase.CheckForEncrypt(text);
				// Rule-call result XML is returned as CallResults and bypasses the list path and
				// its exception wrapping.
				if (text.StartsWith("<RuleCallResults>"))
				{
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					doc.LoadXml(text);
					BasicResults results = BasicResults.createFromXml(doc.DocumentElement);
                    return results.CallResults;
				}
				else
				{
					try
					{
						// The captured group 1 spec serves as both arguments to getList; on
						// failure the full message text goes into the exception.
						list = m_app.bizObjMgr.createSource (SourceType.XmlSource, text).getList(m_bizObjSpec, m_bizObjSpec);
					}
					catch (Exception e)
					{
						throw new MessagingDataAccessException(string.Format(
							"Unable to format Messaging Response.\n" +
							"----- The Message Contained ----------\n{0}" + 
							"--------------------------------------", text)
							, e);
					}
				}
			}
			return list;
		}
	}
}
