/*
 * Base for security exceptions. It offers only message, message-with-cause and serialization
 * constructors, so each instance must be created with a message argument, and each constructor
 * forwards to BaseException.
 */
using System;
using System.Runtime;


namespace Swaf.Security
{
	/// <summary>
	/// The base class for all security related exceptions
	/// </summary>
	[Serializable]
	public class BaseSecurityException : BaseException
	{
		public BaseSecurityException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public BaseSecurityException(string msg) : base(msg) { }

		public BaseSecurityException(string msg, System.Exception innerException) : base(msg, innerException) { }

	}
}
