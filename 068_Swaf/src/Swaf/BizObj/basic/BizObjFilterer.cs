using System;
using System.Collections;
using Swaf.Container;

namespace Swaf.BizObj.basic
{
	/// <summary>
	/// Parses "field=value,field=value" and keeps objects whose fields all match
	/// case-insensitively.
	/// </summary>
	[Serializable]
	public class BizObjFilterer
	{
        protected string m_filterInfo;
        protected IList values = new ArrayList();

        public BizObjFilterer(string filterInfo)
        {
            m_filterInfo = filterInfo;
            if (m_filterInfo != null && !m_filterInfo.Equals(string.Empty))
                foreach(string s in m_filterInfo.Split(','))
                {
                    // Each pair must contain "=", otherwise indexing fv[1] throws; the expected
                    // value is lowercased once here.
                    string[] fv = s.Split('=');
                    fv[1] = fv[1].ToLower();
                    values.Add(fv);
                }
        }

        /// <summary>
        /// Returns true to exclude an object when any field differs; a null or empty filter
        /// excludes nothing. A null field value is compared as an empty string.
        /// </summary>
        public bool shouldFilter(IBizObj obj)
        {
            string fld = "";
            string v ="";

            foreach (string[] p in values)
            {
                fld = p[0];
                v = p[1];

                if (!Convert.ToString(((INameAddressSupport)obj).get(fld)).ToLower().Equals(v))
                    return true;
            }
            return false;
        }
        public string filterCriteria
        {
            get
            {
                return m_filterInfo;
            }
        }
	}

}
