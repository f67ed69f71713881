/*
 * Exception for the crypto namespace, derived from BaseException, whose empty, message,
 * message-with-inner and serialization constructors all pass straight to the base.
 */
using System;

using System.Runtime.Serialization;

namespace Swaf.Crypto
{
  public class CryptoException : BaseException
  {
    public CryptoException()
    {
    }

    public CryptoException(String msg) : base(msg)
    {
    }

    public CryptoException (String msg, Exception e) : base(msg, e)
    {
    }

    public CryptoException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
