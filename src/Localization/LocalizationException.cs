using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Swaf;

namespace Localization
{
	/// <summary>
	/// Exception used by the Alronia localization code.
	/// </summary>
	[Serializable]
	public class LocalizationException : BaseException
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public LocalizationException(SerializationInfo info, StreamingContext context) : base(info, context)			 
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public LocalizationException() : base()
		{ }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="msg">Exception message.</param>
		public LocalizationException(string msg) : base(msg)
		{ }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="msg">The exception message.</param>
		/// <param name="innerException">The inner exception.</param>
		public LocalizationException(string msg, Exception innerException) : base(msg, innerException)
		{ }
    }
}
