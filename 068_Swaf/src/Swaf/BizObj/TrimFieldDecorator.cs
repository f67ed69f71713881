/*
 * Field decorator that trims string values according to its configured mode: True trims on put,
 * Get trims on get, None never trims. Any non-null string value, trimmed or not, sets
 * shouldBeFieldType to true; other values pass through untouched.
 */
using System;
using Swaf.BizObj; 
namespace Swaf.BizObj
{
	[Serializable()]
	public class TrimFieldDecorator : GenericDecorator, IBizObjDecorator
	{
		protected enum TrimType
		{
			None = 0,
			True = 1,
			Get = 2
		}
		
		protected TrimType m_trimType;
		
		public TrimFieldDecorator(string name, string val, object otherInfo) : base(name, val, otherInfo)
		{
			try
			{
				// Parsing ignores case, so "get", "GET" and "Get" all select Get; a name that
				// matches no member ends up as TrimDecoratorException.
				m_trimType = (TrimType) System.Enum.Parse(typeof(TrimType), m_val, true);
			}
			catch (Exception e)
			{
				throw new TrimDecoratorException(String.Format("Invalid value '{0}' specified for trim bizobj field decorator.  Valid values include 'get' and 'true'", val), e);
			}
		}
		
		public void put(IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType)
		{
			if (val != null && val is string)
			{
				shouldBeFieldType = true;
				if (m_trimType == TrimType.True)
					val = ((string)val).Trim();
			}
		}
		
		public void get(IBizObj parent, IBizObjField field, ref object val, object[] extraInfo, ref bool shouldBeFieldType)
		{
			if (val != null && val is string)
			{
				shouldBeFieldType = true;
				if (m_trimType == TrimType.Get)
				{
					bool doTrim = true;
					// Any extraInfo item whose text is exactly "notrim", case-sensitive, skips
					// trimming for this one read, e.g. extraInfo {"notrim"} returns "  a "
					// unchanged.
					if (extraInfo != null)
					{
						foreach (object info in extraInfo)
						{
							if (info != null && info.ToString().Equals("notrim"))
							{
								doTrim = false;
								break;
							}
						}
					}
					val = (doTrim) ? ((string)val).Trim() : val;
				}
			}
		}
		
		public bool doesUseFullXmlElement()
		{
			return false;
		}
		
		public override bool IsStandin
		{
			get{return true;}
		}
	}
}

namespace Swaf.BizObj
{
	using System.Runtime.Serialization;
	using System;
	/// <summary> 
	/// Summary description for TrimDecoratorException.
	/// </summary>
	public class TrimDecoratorException : BaseException
	{
		public TrimDecoratorException() : base() {}
		public TrimDecoratorException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public TrimDecoratorException(string message) : base(message) {}
		public TrimDecoratorException(string message, Exception innerException) : base(message, innerException) {}
	}
}
