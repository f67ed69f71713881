/*
 * Serializable exception whose four constructors each pass their arguments straight to
 * BaseException.
 */
using System;
using System.Runtime.Serialization;

namespace Alronex.Messaging
{
	[Serializable]
	public class MessageResolverException : BaseException
	{
		public MessageResolverException()
			: base()
		{
		}

		public MessageResolverException(string message)
			: base(message)
		{
		}

		public MessageResolverException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Used when a serialized instance is read back, restoring its fields through
		/// BaseException.
		/// </summary>
		public MessageResolverException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
