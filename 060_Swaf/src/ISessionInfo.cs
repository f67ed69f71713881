/*
 * Session identity data: validity, session id, principal instance and user name, extra
 * name-addressable info, and a read-only principal-reset flag.
 */
using Swaf.Container;

namespace Swaf
{
	/// <summary>
	/// Summary description for ISessionInfo.
	/// </summary>
	public interface ISessionInfo
	{
		bool isValidSession { get; set; }

		string sessionId {get; set;}
		string principalInstanceId {get; set;}
		string principalUserName {get; set;}
		Swaf.Container.INameAddressSupport additionalInfo {get; set;}
		bool principalWasReset { get; }
	}
}
