/*
 * Exception that takes no message or cause arguments, with only a parameterless and a
 * serialization constructor forwarding to BaseException.
 */
using System;

namespace Swaf
{
	[Serializable]
	public class ImplementationDisabledException : BaseException
	{
        public ImplementationDisabledException() : base() { }

        public ImplementationDisabledException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

	}
}
