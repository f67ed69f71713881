/*
 * Exception types for user management: a base type with the standard constructors and a specific
 * type for a user already in the company.
 */
using System;
using System.Web.Services;
using Swaf;
using Swaf.Logging;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Security;
using Alronia;

namespace UserManagement
{
    [Serializable]
    public class UserManagementException : BaseException
    {
        public UserManagementException() { }
        public UserManagementException(string msg) : base(msg) { }

        public UserManagementException(string msg, Exception innerException) : base(msg, innerException) { }

        /// <summary>
        /// Deserialization constructor needed for the Serializable attribute to round-trip the
        /// exception.
        /// </summary>
        public UserManagementException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class UserAlreadyExists : UserManagementException
    {
        /// <summary>
        /// Builds the message from the id, e.g. 42 gives "User 42 already exists in the company."
        /// </summary>
        public UserAlreadyExists(object userId) : base(string.Format("User {0} already exists in the company.", userId)) { }
    }
}
