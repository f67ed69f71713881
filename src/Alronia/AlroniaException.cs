using System;
using Swaf;
using Swaf.Resource;

namespace Alronia
{
    /// <summary>
    /// Exception class for Alronia
    /// </summary>
    [Serializable]
    public class AlroniaException : BaseException
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AlroniaException() : base() { }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlroniaException(string msg) 
            : base(msg) { }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlroniaException(string msg, Exception innerException) 
            : base(msg, innerException) { }

        /// <summary>
        /// Serialization constructor
        /// </summary>
        public AlroniaException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

    } // End of AlroniaException

} // End of namespace
