/*
 * An exception type for eCom whose constructors pass everything through to Swaf.BaseException.
 */
using System;
using System.Runtime.Serialization;

namespace eCom
{
  /// <summary>
  /// Used to signal an edit condition
  /// </summary>
  [Serializable()]
  public class eComException : Swaf.BaseException
  {
    public eComException() : base()
    {}

    public eComException(string msg) : base(msg)
    {}

    public eComException(string msg, Exception innerException) : base(msg, innerException)
    {}
    
    /// <summary>
    /// Lets this serializable exception be rebuilt from serialized data.
    /// </summary>
    public eComException(SerializationInfo info, StreamingContext context) : base(info, context)
    {}
  }
}
