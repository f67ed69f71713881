using System;
using System.Runtime;
using Swaf;
using Swaf.Container;
using Swaf.Logging;


namespace Swaf.Resource.Localization
{
	/// <summary>
	///  Exceptions that result from Localization, such as failure to create approriate Localizer
	/// </summary>
	public class LocalizationException : BaseException
	{
        /// <summary>
        /// Lacks the Serializable attribute, so it cannot cross serialization boundaries though it
        /// has a deserialization constructor.
        /// </summary>
        public LocalizationException() : base() { }

        public LocalizationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// The message is the only detail this exception carries.
		/// </summary>
		public LocalizationException(string msg) : base(msg) { }

		public LocalizationException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
