/*
 * Signals tree errors, such as an order below 3 or a null key, passing the message, inner
 * exception or serialized data to BaseException.
 */
namespace Swaf.Container {

using System;
using Swaf;
using System.Runtime.Serialization;

[Serializable()]
public class BTreeException : BaseException {

	public BTreeException(string msg) : base(msg)
	{}

	public BTreeException(string msg, Exception innerException) : base(msg, innerException)
	{}

	public BTreeException (SerializationInfo info, StreamingContext context) :
		base(info,context) {}

}

}
