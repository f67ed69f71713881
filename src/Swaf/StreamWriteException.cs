using System;
using System.Runtime;

namespace Swaf
{
	/// <summary>
	/// Exception that results from writing data to a Stream – bad stream formatting etc.
	/// </summary>
	[Serializable]
	public class StreamWriteException : ApplicationException
	{
		/// <summary>
		/// Derives from ApplicationException, not BaseException, so it is neither logged nor traced
		/// when created.
		/// </summary>
		public StreamWriteException(string msg) : base(msg) {}

		public StreamWriteException(string msg, Exception innerException) : base(msg, innerException) {}
	}
}
