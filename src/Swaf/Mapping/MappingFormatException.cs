/*
 * Reports format problems in mapping table patterns. Every constructor passes its arguments
 * directly to BaseException, and the serialization constructor lets the exception be rebuilt on
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Mapping {

	/// <summary>
	/// Exception encapsulated pattern format problems for Mapping tables.
	/// </summary>
	[Serializable]
	public class MappingFormatException : BaseException {

		public MappingFormatException() : base() {}
		public MappingFormatException(string message) : base(message) {}
		public MappingFormatException(string message, Exception innerException) : base(message, innerException) {}
		public MappingFormatException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
