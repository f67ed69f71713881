/*
 * Messaging exception that adds no state of its own; each constructor only forwards its arguments
 * to BaseException.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Messaging
{
	 [Serializable]
	public class MessageResolverException : BaseException
	{
		public MessageResolverException() { }

		public MessageResolverException(string message)
			: base(message) { }

		public MessageResolverException(string message, Exception innerException)
			: base(message, innerException) { }

		/// <summary>
		/// Rebuilds the exception from serialized data, so a serialized exception can be read back.
		/// </summary>
		public MessageResolverException(SerializationInfo info, StreamingContext context)
			: base(info, context) { }
	}
	
}
