using System;
using System.Runtime.Serialization;


namespace Swaf.Messaging {
  /// <summary>
  /// The BaseException for the Messaging namespace
  /// </summary>
  [Serializable()]
  public class MessagingException : BaseException {
    // Constructors
    public MessagingException() { }
    /// <summary>
    /// This deserialization constructor lets the exception be rebuilt from serialized data, which
    /// [Serializable] types need.
    /// </summary>
    public MessagingException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    public MessagingException(string msg) : base(msg) {}
    /// <summary>
    /// Keeps the causing exception as InnerException so the original failure is not lost.
    /// </summary>
    public MessagingException(string msg, Exception innerException) : base(msg, innerException) {}
  }


  /// <summary>
  /// Exception class that occurs when a connection is invalid
  /// </summary>
  [Serializable()]
  public class InvalidMessagingConnectionException : MessagingException {
    // Constructors
    public InvalidMessagingConnectionException() { }
    /// <summary>
    /// This type has the same serialization constructor as its base, so it can also be rebuilt
    /// after serialization.
    /// </summary>
    public InvalidMessagingConnectionException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    public InvalidMessagingConnectionException(string msg) : base(msg) {}
    public InvalidMessagingConnectionException(string msg, Exception innerException) : base(msg, innerException) {}
  }
}
