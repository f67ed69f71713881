using System;
using System.Runtime;


namespace Swaf.Compression
{
	/// <summary>
	/// Provides notice of failures that occur in any of the Zip classes
	/// </summary>
	[Serializable]
	public class CompressionException : BaseException
	{
        /// <summary>
        /// Compression failures are traced and logged at construction through BaseException.
        /// </summary>
        public CompressionException() : base() { }

		public CompressionException(string message) : base(message) { }

		public CompressionException(string message, Exception innerException) : base(message, innerException) { }

		public CompressionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
