using System;
using System.Runtime;

namespace Swaf
{
	/// <summary>
	/// Exception that results from reading data from a Stream – bad stream formatting etc.
	/// </summary>
	[Serializable]
	public class StreamReadException : BaseException
	{
		/// <summary>
		/// Thrown by StringStream when a value has no ':' after it.
		/// </summary>
		public StreamReadException(string msg) : base(msg) {}

		public StreamReadException(string msg, Exception innerException) : base(msg, innerException) {}

		public StreamReadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
