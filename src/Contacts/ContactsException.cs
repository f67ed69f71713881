/*
 * Gives the Contacts module its own exception type, derived from BaseException. All four
 * constructors pass through to the base. The Serializable attribute and the SerializationInfo
 * constructor let instances be rebuilt after serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

using Swaf;

/// <summary>
/// Contacts-specific exceptions
/// <seealso cref="Swaf.ErrorHandling"/>
/// <seealso cref="System.ApplicationException"/>
/// </summary>
namespace Contacts
{
    [Serializable]
    public class ContactsException : BaseException
    {
        public ContactsException() { }

        public ContactsException(string msg)
            : base(msg) { }

        public ContactsException(string msg, Exception innerException)
            : base(msg, innerException) { }

        public ContactsException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
