using System;
using System.Runtime.Serialization;
using Swaf;
using Swaf.BizObj;

namespace FilterSort
{
    /// <summary>
    /// Thrown when there is some problem with the Filter Sort logic, or when there are logical (not technical) problems with a filter sort criteria BizObject.
    /// </summary>
    [Serializable]
    public class FilterSortException : BaseException
    {
        /// <summary>
        /// FilterSortException has the standard constructor set, including the serialization
        /// constructor, so it can cross remoting and serialization boundaries.
        /// </summary>
        public FilterSortException() : base() {}

        /// <summary>
        /// Instantiate a FilterSortException with a message.
        /// </summary>
        /// <param name="msg">A text message describing the problem</param>
        public FilterSortException(string msg)  : base (msg) {}

        /// <summary>
        /// Instantiate a FilterSortException with a message and an instance of another exception that was caught.
        /// </summary>
        /// <param name="msg">A text message describing the problem</param>
        /// <param name="innerException">The instance of the caught exception that is the reason for this exception</param>
        public FilterSortException(string msg, Exception innerException)  : base (msg, innerException) {}

        /// <summary>
        /// Instantiate a FilterSortException as the result of a serialization operation.
        /// </summary>
        /// <param name="info">The serialization data source.</param>
        /// <param name="context">Streaming context for the serialization (remoting).</param>
        public FilterSortException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
