/*
 * Parse failure exception that only passes its message and optional inner exception to
 * BaseException, which traces and logs it on creation when configured.
 */
using System;
using System.Runtime;
using Swaf;

namespace Swaf.BizObj
{
	[Serializable]
	public class ParseError : BaseException
	{
		public ParseError(string message) : base(message) { }

		public ParseError(string message, Exception innerException) : base(message, innerException) { }

		public ParseError(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
