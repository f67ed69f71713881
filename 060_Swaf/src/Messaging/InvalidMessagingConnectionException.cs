using System;
using System.Runtime;
using Swaf;
using Swaf.Container;
using Swaf.Logging;


namespace Swaf.Messaging
{
	/// <summary>
	/// Used to notify when a Messenger has been assigned an invalid Connection, e.g. the connection
	/// is already being used by one Messenger, in the case of having to supply a single connection is via constructor
	/// </summary>
	[Serializable]
	public class InvalidMessagingConnectionException : MessagingException
	{
        /// <summary>
        /// Messaging connection failures are traced and logged at construction through
        /// BaseException.
        /// </summary>
        public InvalidMessagingConnectionException() : base() { }

        public InvalidMessagingConnectionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Caught also by handlers for MessagingException.
		/// </summary>
		public InvalidMessagingConnectionException(string msg) : base(msg) { }

		public InvalidMessagingConnectionException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
