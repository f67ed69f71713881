/*
 * Signals an out-of-range index in the BizObj namespace. It derives from BaseException, not
 * System.IndexOutOfRangeException, so catch blocks for the system type do not catch it.
 */
using System;
using System.Runtime;

namespace Swaf.BizObj
{
	[Serializable]
	public class IndexOutOfRangeException : BaseException
	{
		public IndexOutOfRangeException(string message) : base(message)
		{
		}
		public IndexOutOfRangeException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public IndexOutOfRangeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

}
