/*
 * Builds the result of a multi-result-set query by running a configured list of group formatters,
 * one per result set of the response's data reader. The constructor reads the group name from the
 * first capture of the pattern match and fetches its BizObjGroupContainerNode from application
 * data at "GroupFormats.<name>". format walks those formatters in order, calling NextResult after
 * each. Formatters flagged IsMerge first receive every earlier result as passed items on the
 * response.
 */
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using Swaf.Container;

namespace Swaf.DataAccess
{
    /// <summary>
    /// Provides IBizObj formatting support for an AdoNetDataStore that is
    /// using \(bizobj anchor definitions)
    /// </summary>
    public class AdoNetBizObjGroupFormatter : IDataFormatter
    {

        protected AdoNetDataResponse m_resp;
        protected IApplication m_app;

        private BizObjGroupContainerNode m_groupInfo;
        protected string m_groupName = "";

        #region IDataFormatter Members

        public AdoNetBizObjGroupFormatter(Match mr, object[] extraInfo)
        {
            // Unless the first extra argument is an AdoNetDataResponse, every field keeps its
            // default.
            if (extraInfo != null && extraInfo.Length > 0 && extraInfo[0] is AdoNetDataResponse)
            {
                m_resp = (AdoNetDataResponse)extraInfo[0];
                m_app = Application.currentApp;
                m_groupName = mr.Groups[1].Value;
                m_groupInfo = (BizObjGroupContainerNode)((INameAddressSupport)Application.currentApp.appData).get("GroupFormats." + m_groupName);
            }
        }

        public object format()
        {
            IDataReader reader = m_resp.Reader;
            IList results = new ArrayList();

            object result = null;
            for (int i = 0; i < m_groupInfo.groups.Count; i++)
            {
                IGroupFormatter f = (IGroupFormatter)m_groupInfo.groups[i];
                if (f.IsMerge)
                {
                    // Earlier results are stored under "_result0", "_result1" and so on, in the
                    // order they were kept, so with two kept results a merge formatter sees
                    // "_result0" and "_result1".
                    for (int j = 0; j < results.Count; j++)
                    {
                        object o = results[j];
                        try
                        {
                            m_resp.putPassedItem("_result" + j.ToString(), o);
                        }
                        catch (System.Exception exception)
                        {
                            throw new DataFormatException("Unable to save _result in response object, group formatter can not complete", exception);
                        }

                    }
                }

                result = f.format(m_resp);

                // Null results are dropped, and addResult skips any result equal to one already
                // kept.
                if (result != null)
                    addResult(results, result);
                // The loop ends at the last configured formatter or when the reader has no further
                // result set, whichever comes first.
                if (!reader.NextResult())
                    break; // No more groups
            }
            // One result is returned unwrapped; none or several come back as the list.
            if (results.Count == 1)
                return results[0];
            else
                return results;
        }


        private void addResult(IList results, object result)
        {
            bool addIt = true;
            foreach (object res in results)
            {
                if (res.Equals(result))
                {
                    addIt = false;
                    break;
                }
            }
            if (addIt)
                results.Add(result);
        }


        #endregion
    }

}
