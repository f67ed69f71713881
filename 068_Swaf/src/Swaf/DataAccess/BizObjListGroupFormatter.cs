/*
 * A group formatter that delegates to the data formatter named by its "format" attribute, created
 * through the "AdoNetFormatters" factory with the response as the only extra argument.
 */
using System;
using System.Xml;

namespace Swaf.DataAccess
{
    public class BizObjListGroupFormatter : IGroupFormatter
    {
        protected bool m_isMerge;
        protected string m_defaultFormatter = "";


        public BizObjListGroupFormatter(XmlElement req)
        {
            m_defaultFormatter = req.GetAttribute("format");
            // A missing attribute reads as an empty string, so IsMerge is then false.
            m_isMerge = m_defaultFormatter.StartsWith("merge") || m_defaultFormatter.StartsWith("match merge");
        }


        public object format(AdoNetDataResponse response)
        {
            IClassFactory dfs = Swaf.Application.currentApp.factories["AdoNetFormatters"];
            IDataFormatter f = (IDataFormatter)dfs.createFromPattern(m_defaultFormatter, new object[] { response });
            return f.format();
        }

        #region IGroupFormatter Members

        public bool IsMerge
        {
            get { return m_isMerge; }
        }

        #endregion
    }

}
