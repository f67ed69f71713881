/*
 * Crypto failure exception whose constructors forward the message and cause unchanged to
 * BaseException, which may trace and log it.
 */
using System;
using System.Runtime;

namespace Swaf.Crypto
{
	public class CryptoException : BaseException
	{
        public CryptoException() : base() { }

		public CryptoException(string msg) : base(msg) { }

		public CryptoException(string msg, Exception e) : base(msg, e) { }

        public CryptoException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
