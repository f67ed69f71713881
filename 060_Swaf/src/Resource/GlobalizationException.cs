using System;
using System.Runtime;
using Swaf;
using Swaf.Container;
using Swaf.Logging;


namespace Swaf.Resource
{
	/// <summary>
	///  Exceptions thrown for failures in Globalization system, e.g. failure to create a needed Localizer etc
	/// </summary>
	public class GlobalizationException : BaseException
	{
        /// <summary>
        /// Lacks the Serializable attribute although it has a deserialization constructor.
        /// </summary>
        public GlobalizationException() : base() { }

        public GlobalizationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// The message is the only detail this exception carries.
		/// </summary>
		public GlobalizationException(string msg) : base(msg) { }

		public GlobalizationException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
