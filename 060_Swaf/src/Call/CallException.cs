/*
 * Exception for failures in the Call area. Each constructor just forwards to BaseException, so
 * creating one triggers its trace and log entries when those are enabled.
 */
using System;
using System.Runtime;
using Swaf;
using Swaf.Container;
using Swaf.Logging;

namespace Swaf.Call
{
	[Serializable]
	public class CallException : BaseException
	{
        public CallException() : base() { }

		public CallException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public CallException(string msg) : base(msg) { }

		public CallException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
