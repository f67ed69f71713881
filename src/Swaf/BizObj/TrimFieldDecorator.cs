/*
 * Trims string values of a business object field, either as they are stored (mode True, in put) or
 * as they are read back (mode Get, in get). The mode is parsed from the decorator's configured
 * value. Both hooks set shouldBeFieldType for any string value, whether or not they trim it.
 */
using System;

namespace Swaf.BizObj
{
    /// <summary>
    /// Trims strings that are held in the business object.
    /// </summary>
    [Serializable]
    public class TrimFieldDecorator : GenericDecorator, IBizObjDecorator
    {

        protected TrimType m_trimType = TrimType.None;

        /// <summary>
        /// Trim Strings in the BizObject
        /// </summary>
        protected enum TrimType
        {
            None=0,
            True=1,
            Get=2
        }

        public TrimFieldDecorator(string name, string val, object otherInfo) : base(name, val, otherInfo)
        {
            try
            {
                // The parse ignores case and also accepts the numeric form, so "get", "GET" and
                // "2" all give Get. Any text that matches no member fails here.
                m_trimType = (TrimType)Enum.Parse(typeof(TrimType), m_val, true);
            }
            catch (Exception ex)
            {
                throw new TrimDecoratorException(string.Format("Invalid value '{0}' specified for trim bizobj field decorator.  Valid values include 'get' and 'true'", val), ex);
            }
        }

        //Prior to any puts into the BizObjField
        public void put(IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType)
        {
			if(val != null && val is string)
            {
                shouldBeFieldType = true;

                // In Get mode put leaves the value alone, so the stored string keeps its
                // whitespace and only reads are trimmed.
                if(m_trimType == TrimType.True)
                {
                    val = ((string)val).Trim();
                }
			}
        }

        //After any gets from the BizObjField
        public void get(IBizObj parent, IBizObjField field, ref object val, object[] extraInfo, ref bool shouldBeFieldType)
        {
			if (val != null && val is string)
			{
                shouldBeFieldType = true;

                if (m_trimType == TrimType.Get)
                {
                    bool trim = true;
                    if (extraInfo != null)
                    {
                        foreach (object o in extraInfo)
                        {
                            // An extra argument whose text is exactly "notrim" (case-sensitive)
                            // turns off trimming for this one read.
                            if (o.ToString().Equals("notrim"))
                            {
                                trim = false;
                                break;
                            }
                        }
                    }

                    val = trim 
                        ? ((string)val).Trim() 
                        : val;
                }
			}
        }

        public bool doesUseFullXmlElement()
        {
            return false;
        }

        public override bool IsStandin
        {
            get{ return true;}
        }
    }
}
