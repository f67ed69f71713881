using System;
using System.Runtime.Serialization;

namespace Swaf.Resource
{
	/// <summary>
	/// Has the serialization constructor but no Serializable attribute, unlike
	/// BadRuleNameException.
	/// </summary>
	public class GlobalizationException : BaseException
	{
		/// <summary>
		/// Constructor for GlobalizationException.
		/// </summary>
		public GlobalizationException()
		{
		}

		/// <param name="info"></param>
		/// <param name="context"></param>
		public GlobalizationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Constructor for GlobalizationException.
		/// </summary>
		/// <param name="msg"></param>
		public GlobalizationException(string msg)
			: base(msg)
		{
		}

		/// <summary>
		/// Constructor for GlobalizationException.
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="innerException"></param>
		public GlobalizationException(string msg, Exception innerException)
			: base(msg, innerException)
		{
		}
	}
}
