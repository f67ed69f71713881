/*
 * Serializable ContainerException subtype; each of its four constructors passes its message, cause
 * or serialization data straight to the base class.
 */
using System;
using System.Runtime.Serialization;


namespace Alronex.Container
{
  [Serializable]
  public class CatalogException : ContainerException
  {
    public CatalogException() : base()
    {
    }

    public CatalogException(SerializationInfo info, StreamingContext context) :
      base(info, context)
    {
    }

    public CatalogException(string msg) : base(msg)
    {
    }

    public CatalogException(string msg,  Exception cause) : base(msg, cause)
    {
    }
  }
}
