using System;
using System.Runtime;


namespace Swaf.Instrumentation
{
	/// <summary>
	/// Thrown when a user of this package uses counters incorrectly.    
	/// </summary>
	[Serializable]
	public class CounterException : BaseException
	{
        /// <summary>
        /// Counter misuse is traced and logged at construction through BaseException.
        /// </summary>
        public CounterException() : base() { }

        public CounterException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// The message is the only detail this exception carries.
		/// </summary>
		public CounterException(string msg) : base(msg) { }

		public CounterException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
