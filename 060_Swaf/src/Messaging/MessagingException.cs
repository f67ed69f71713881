/*
 * Base exception for messaging problems, with the usual four constructors forwarding to
 * BaseException. InvalidMessagingConnectionException derives from it, so catching
 * MessagingException also catches that case.
 */
using System;
using System.Runtime;
using Swaf;
using Swaf.Container;
using Swaf.Logging;


namespace Swaf.Messaging
{
	/// <summary>
	/// Used to notify when some problem has occurred with Messaging
	/// </summary>
	[Serializable]
	public class MessagingException : BaseException
	{
        public MessagingException() : base() { }

        public MessagingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public MessagingException(string msg) : base(msg) { }

		public MessagingException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
