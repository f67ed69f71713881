/*
 * Turns the result sets of an ADO.NET response into business-object results by running a named
 * group of formatters, one per result set. AdoNetBizObjGroupFormatter looks up the group's
 * configuration in application data, hands the response to each IGroupFormatter, and moves the
 * reader to the next result set after each one. BizObjListGroupFormatter is one such step, and it
 * builds its real formatter from a pattern through the AdoNetFormatters factory.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections;
using Swaf.Container;
using System.Data;

namespace Swaf.DataAccess
{
	#region BizObjGroupFormatter
	public class AdoNetBizObjGroupFormatter : IDataFormatter 
	{
		protected AdoNetDataResponse m_resp;
		protected IApplication m_app;
		protected string m_groupName = "";
		BizObjGroupContainerNode m_groupInfo = null;

		/// <summary>
		/// The fields are set only when the first extra argument is an AdoNetDataResponse. Match
		/// group 1 names the group, which is read from application data as
		/// "GroupFormats.&lt;name&gt;".
		/// </summary>
		public AdoNetBizObjGroupFormatter(Match mr, object[] extraInfo)
		{
			if (extraInfo != null && extraInfo.Length>0 && extraInfo[0] is AdoNetDataResponse)
			{
				m_resp = (AdoNetDataResponse)extraInfo[0];	// encapsulates stuff like procName
				m_app = Application.currentApp;
				m_groupName = mr.Groups[1].Value;
				m_groupInfo = (BizObjGroupContainerNode)Application.currentApp.appData.get(String.Format("GroupFormats.{0}",m_groupName));
			}
		}

		public object format()
		{
			IDataReader reader = m_resp.Reader;
			IList resultList = new ArrayList();
			object result = null;
			
			for (int ix=0; ix < m_groupInfo.groups.Count; ix++)
			{
				IGroupFormatter formatter = (IGroupFormatter)m_groupInfo.groups[ix];
				// Before a merge step runs, each earlier result is stored as a passed item:
				// "_result0", "_result1" and so on.
				if (formatter.IsMerge) 
				{
					//save stuff to the passedItems
					for (int i = 0; i < resultList.Count; i++)
					{
						object o = resultList[i];
						try	// make sure we can get a handle to the passed items object
						{
							m_resp.putPassedItem("_result" + i.ToString(), o);
						}
						catch(Exception e)
						{
							throw new DataFormatException( "Unable to save _result in response object, group formatter can not complete", e );
						}
					}
				}
				result = formatter.format(m_resp);
				if (result != null)
					addResult(resultList, result);
				
				if (!reader.NextResult()) {
					break;
				}
			}
			// Results that are equal by Equals were already dropped in addResult. One remaining
			// result is returned bare; zero or several come back as a list.
			if (resultList.Count == 1) {
				return resultList[0];
			} else {
				return resultList;
			}
		}
		
		void addResult(IList results, object result) {
			bool add = true;
			foreach (object obj in results) {
				if (obj.Equals(result)) {
					add = false;
					break;
				}
			}
			if (add)
				results.Add(result);
		}
	}
	#endregion

	#region BizObjList
	public class BizObjListGroupFormatter : IGroupFormatter 
	{
		protected string m_defaultFormatter = "";
		protected bool m_isMerge = false;


		public BizObjListGroupFormatter( XmlElement req )
		{
			m_defaultFormatter = req.GetAttribute("format");
			// A format starting with "merge" or "match merge" marks this step as a merge step.
			m_isMerge = m_defaultFormatter.StartsWith("merge") || m_defaultFormatter.StartsWith("match merge");
		}

		public object format( AdoNetDataResponse response )
		{
			IDataFormatter df = (IDataFormatter)Application.currentApp.factories["AdoNetFormatters"].createFromPattern(m_defaultFormatter, response);
			return df.format();
		}
		
		public bool IsMerge {
			get { return m_isMerge; }
		}
	}
	#endregion
}
