using System;

using System.Runtime.Serialization;

namespace Swaf.Call
{
	/// <summary>
	/// The CallException is the exception thrown by the Call constructstructors
	/// if they cannot successfully construct themselves.
	/// </summary>
	/// 
	[Serializable]
	public class CallException : BaseException
	{
		#region Serialization Constructors
		/// <summary>
		/// These constructors add no state and only pass their arguments to BaseException, so the
		/// serialized form is the same as the base type's.
		/// </summary>
		public CallException()
		{
		}

		/// <summary>
		/// Without this constructor, deserializing a CallException, for example across a remoting
		/// boundary, fails.
		/// </summary>
		public CallException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public CallException(string msg) : base(msg)
		{
		}

		public CallException(string msg, Exception innerException) : base(msg, innerException)
		{
		}
		#endregion
	}
}
