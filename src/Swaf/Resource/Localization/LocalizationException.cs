/*
 * Exception type for localization errors; each constructor forwards to the matching BaseException
 * constructor, including the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Resource.Localization
{
	public class LocalizationException : BaseException
	{

		public LocalizationException() {
		}

		public LocalizationException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		public LocalizationException (string msg) : base(msg) {
		}

		public LocalizationException (string msg, Exception innerException) : base(msg, innerException) {
		}
	}

}
