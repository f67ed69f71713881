using System;
using System.Runtime.Serialization;

namespace Swaf.BizRule
{
	/// <summary>
	/// Serializable with the serialization constructor, so the exception can be sent across
	/// remoting boundaries.
	/// </summary>
	[Serializable]
	public class BadRuleNameException : BaseException
	{
		/// <summary>
		/// Constructor for BadRuleNameException.
		/// </summary>
		public BadRuleNameException()
		{
		}

		/// <summary>
		/// Constructor for BadRuleNameException.
		/// </summary>
		/// <param name="msg"></param>
		public BadRuleNameException(string msg)
			: base(msg)
		{
		}

		/// <summary>
		/// Constructor for BadRuleNameException.
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="innerException"></param>
		public BadRuleNameException(string msg, Exception innerException)
			: base(msg, innerException)
		{
		}

		/// <summary>
		/// Called by the runtime when the exception is deserialized, such as after a remote rule
		/// call; it must stay for remoting.
		/// </summary>
		public BadRuleNameException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
