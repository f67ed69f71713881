/*
 * Exception for an invalid session. The four constructors only forward to BaseException, whose
 * constructors trace and log the new instance when enabled.
 */
using System;

namespace Swaf
{

	[Serializable]

	public class InvalidSessionException : BaseException
	{

		public InvalidSessionException() : base() { }

		public InvalidSessionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public InvalidSessionException(string msg) : base(msg) { }

		public InvalidSessionException(string msg, System.Exception innerException) : base(msg, innerException) { }

	}
}
