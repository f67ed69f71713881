/*
 * Per-request session details: validity, session id, the principal's instance id and user name,
 * and extra addressable info. Of these, only principalWasReset cannot be set through this
 * interface.
 */
using Swaf.Container;

namespace Swaf
{
    public interface ISessionInfo
    {
        bool isValidSession
        {
            get;
            set;
        }

        string sessionId
        {
            get;
            set;
        }

        string principalInstanceId
        {
            get;
            set;
        }

        string principalUserName
        {
            get;
            set;
        }

        INameAddressSupport additionalInfo
        {
            get;
            set;
        }

        bool principalWasReset
        {
            get;
        }
    }
}
