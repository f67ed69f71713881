/*
 * Manages per-session application instances keyed by a session string. The
 * createSessionApplication overloads add, in various combinations, a flag tying the session to the
 * global application, a security principal and starting session values. appSessionComplete and
 * getExistingSession end or fetch a session by key. executeRule takes a session id with user,
 * instance, culture and extra info, a method name, and either a parameter collection with a
 * multiCall flag or a single parameter object.
 */
using System.Collections;
using Swaf;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Call;

namespace Swaf
{
	/// <summary>
	/// Summary description for ISessionAppManagement.
	/// </summary>
	public interface ISessionAppManagement
	{
		IApplication createSessionApplication(string sessionKey);
		IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp);
		IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, IDictionary startingSessionValues);
		IApplication createSessionApplication(string sessionKey, ISecurityPrincipal currentPrincipal);
		IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, ISecurityPrincipal currentPrincipal);
		IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, ISecurityPrincipal currentPrincipal, IDictionary startingSessionValues);
		void appSessionComplete(string sessionKey);
		IApplication getExistingSession(string sessionKey);

		IResults executeRule(string sessionId, bool isTiedToGlobalApp, 
							string userName, INameAddressSupport additionalInfo, string instanceId, string currentCulture,
							string methodName, ICollection ruleParams, bool multiCall);

		IResults executeRule(string sessionId, bool isTiedToGlobalApp, 
							 string userName, INameAddressSupport additionalInfo, string instanceId, string currentCulture,
							 string methodName, object ruleParams);
	}
	

	/// <summary>
	/// Delegate signatures that receive the session's IApplication.
	/// </summary>
	public delegate void SessionStartRequest(IApplication app);
	public delegate void SessionShutdownRequest(IApplication app);

}
