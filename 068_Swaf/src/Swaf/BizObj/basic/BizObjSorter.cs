/*
 * Turns a comma-separated list of field names into sort keys for business objects and can rebuild
 * that list as text.
 */
using System;
using Swaf.Container;

namespace Swaf.BizObj.basic
{
	[Serializable]
	public class BizObjSorter
	{
        protected string[] m_sortFields;

        public BizObjSorter( string sortInfo)
        {
            // sortInfo must not be null; "lastName,firstName" yields two fields in that order.
            m_sortFields = sortInfo.Split(',');
        }

        public object createKey(IBizObj obj)
        {
            // With one field the raw field value is the key, so the caller's IComparable cast
            // needs that value to be comparable.
            if (m_sortFields.Length == 1)
                return ((INameAddressSupport)obj).get(m_sortFields[0]);
            
            // With several fields the values are added in field order, so "lastName,firstName"
            // gives a key holding the lastName value, then the firstName value.
            CompositeComparable key = new CompositeComparable(false, true);
            foreach (string s in m_sortFields)
            {
                object v = ((INameAddressSupport)obj).get(s);
                key.Add(v);
            }
            return key;
        }

        public string sortCriteria
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(50);
                
                // Rejoins the fields with commas and no trailing comma, so the result matches the
                // string passed in.
                int lastPos = m_sortFields.Length -1;
                for (int i = 0; i < lastPos; i++)
                {
                    sb.Append(m_sortFields[i]);
                    sb.Append(",");
                }
                if (lastPos != -1)
                    sb.Append(m_sortFields[lastPos]);
                return sb.ToString();
            }
        }
	}
}
