/*
 * Mapping format failure exception. All constructors pass through to BaseException, so apart from
 * the message and cause it adds only a distinct type to catch on.
 */
using System;
using System.Runtime;
using Swaf.BizObj;
using Swaf;
using Swaf.Container;

namespace Swaf.Mapping
{
	[Serializable]
	public class MappingFormatException : BaseException
	{
		public MappingFormatException() : base() { }

		public MappingFormatException(string message) : base(message) { }

		public MappingFormatException(string message, Exception innerException) : base(message, innerException) { }

		public MappingFormatException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
