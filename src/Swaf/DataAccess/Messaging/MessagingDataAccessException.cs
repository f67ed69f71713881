/*
 * Marks data access errors raised by messaging code. It offers only message, message-with-cause
 * and serialization constructors, so it cannot be built without a message.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.DataAccess.Messaging
	{
	/// <summary>
	/// Summary description for MessagingDataAccessException.
	/// </summary>
	[Serializable]
	public class MessagingDataAccessException : DataAccessException
		{
	  public MessagingDataAccessException(string msg) : base(msg)
		{}
	  public MessagingDataAccessException(string msg, Exception e) : base(msg, e)
		{}
	  public MessagingDataAccessException(SerializationInfo info, StreamingContext context) : base(info, context)
		{}
		}
	}
