/*
 * Turns a data response or raw text holding XML into a business object list. The business object
 * spec is taken from group 1 of the pattern match.
 */
using System;
using System.Data.OleDb;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.Call;
using Swaf.BizObj;
using Swaf.Config;

namespace Swaf.DataAccess.Messaging {
    public class StringToBizObjDataFormatter : IDataFormatter {
        protected string m_bizObjSpec;
        protected IApplication m_app;
        protected IDataResponse m_resp;
        protected string m_rawString;

        public StringToBizObjDataFormatter() {}
        /// <summary>
        /// Nothing is set unless extraInfo has an element. A first element that is neither a
        /// response nor a string leaves both sources null, so format returns null.
        /// </summary>
        public StringToBizObjDataFormatter(Match mr, object[] extraInfo) {
            if (extraInfo != null && extraInfo.Length > 0) {
                m_app = Application.currentApp;
                m_bizObjSpec = mr.Groups[1].Value;
                if (extraInfo[0] is IDataResponse) 
                    m_resp = (IDataResponse)extraInfo[0];
                else if (extraInfo[0] is string) 
                    m_rawString = (string)extraInfo[0];

            }
        }
        /// <summary>
        /// Parses the response text as XML into a business object list; a formatter built from a
        /// raw string parses that string when no response is set.
        /// </summary>
        public object format() {
            IBizObjList bol = null;
            if (m_resp != null || m_rawString != null) {
                try {
                    // A response takes precedence, and its text overwrites any raw string. The
                    // spec serves as both arguments to getList.
                    if (m_resp != null) 
                        m_rawString = m_resp.ToString();
                    bol = (IBizObjList)((IBizObjSource)m_app.bizObjMgr.createSource(Swaf.BizObj.SourceType.XmlSource, m_rawString)).getList(m_bizObjSpec, m_bizObjSpec) ;
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
            return bol;
        }
    }

}
