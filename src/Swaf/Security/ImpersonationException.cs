/*
 * Exception for failed impersonation, offering the four standard constructors. Each just forwards
 * to BaseException, whose constructors emit trace and log entries when enabled and not suppressed
 * for the thread.
 */
using System;
using System.Runtime;

namespace Swaf.Security
{

	/// <summary>
	/// Exceptions used when impersonation processes fail.
	/// </summary>
	[Serializable]
	public class ImpersonationException : BaseException
	{
        public ImpersonationException() : base() { }

		public ImpersonationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public ImpersonationException(string msg) : base(msg) { }

		public ImpersonationException(string msg, System.Exception innerException) : base(msg, innerException) { }

	}
}
