/*
 * Exception for an invalid property, with the four usual constructors all forwarding to
 * BaseException, which traces and logs each new instance when enabled.
 */
using System;
using System.Runtime;

namespace Swaf
{

	public class InvalidPropertyException : BaseException
	{
        public InvalidPropertyException() : base() { }

		public InvalidPropertyException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public InvalidPropertyException(string msg) : base(msg) { }

		public InvalidPropertyException(string msg, System.Exception innerException) : base(msg, innerException) { }

	}
}
