/*
 * Exception for approval failures. Every constructor passes straight to BaseException, and the
 * serialization constructor, together with [Serializable], lets the exception be rebuilt from
 * SerializationInfo when it is serialized.
 */
using System;
using Swaf;
using System.Runtime.Serialization;

namespace Approval
{
    /// <summary>
    /// Represents errors that occur during the Approval execution process.
    /// </summary>
    [Serializable]
    public class ApprovalException : BaseException
    {
        public ApprovalException() : base() { }

        public ApprovalException(string msg)
            : base(msg)
        {
        }

        public ApprovalException(string msg, Exception innerException)
            : base(msg, innerException)
        { }

        public ApprovalException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
