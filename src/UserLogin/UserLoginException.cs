/*
 * Login error type built on BaseException with four constructors; the Serializable attribute and
 * the info/context constructor let instances be serialized.
 */
using System;
using Swaf;
using System.Runtime.Serialization;

namespace UserLogin
{
	[System.Serializable]
	public class UserLoginException : BaseException
	{
		public UserLoginException()
			: base()
		{
		}
		public UserLoginException(String msg)
			: base(msg)
		{
		}
		public UserLoginException(String msg, Exception innerException)
			: base(msg, innerException)
		{
		}
		public UserLoginException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
