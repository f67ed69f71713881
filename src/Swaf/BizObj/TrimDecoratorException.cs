/*
 * Exception type with no state of its own: each constructor forwards to the matching BaseException
 * constructor, which writes trace and log entries as it runs.
 */
using System;

namespace Swaf.BizObj
{
    /// <summary>
    /// Use TrimDecoratorException to describe problems processing request in TrimDecorator.
    /// </summary>
    public class TrimDecoratorException : BaseException
    {
        public TrimDecoratorException()
            : base()
        {
        }

        /// <summary>
        /// Even rebuilding from serialized data writes those entries again.
        /// </summary>
        public TrimDecoratorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public TrimDecoratorException(string message)
            : base(message)
        {
        }

        public TrimDecoratorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
