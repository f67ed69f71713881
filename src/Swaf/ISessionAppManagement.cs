using System.Collections.Generic;
using Swaf.Security;
using System.Collections;
using Swaf.Container;

namespace Swaf
{
    /// <summary>
    /// Interface for defining session management objects and facilities.
    /// Mostly useful for servers of various types and mechanisms that allow multiple
    /// client-users to connect. The server can wish to support sessions based on some cached state (such as the http session) or
    /// any arbitrary mechanism.  The server can create, maintain, and end the application as a whole or each instance for a given 'session'.
    /// A server (sessions or not sessions) should generally have an instance of an IApplication implementing class secluded and the application can
    /// be consumed as per session data store for all calls coming in (or using the server as a monolithic application external event servicer).
    /// </summary>
    public interface ISessionAppManagement
    {
        /// <summary>
        /// Create a new session instance to represent the current user.  This must get called before any other work is done.  Should be called after
        /// the user has been validated.
        /// </summary>
        /// <param name="sessionKey">The user's/session's unique identification.  This value can easily be the user name - just as long as it is unique.</param>
        /// <returns>An application instance object for the session than can do the work for its category of data</returns>
        IApplication createSessionApplication(string sessionKey);

        /// <summary>
        /// Create a new session application that optionally can be tied to the global application.
        /// Web applications unify based on the [app_name]--[sesion_id] concept. The server can support many applications with many users.
        /// If the direction is given to connect the global and session objects (through their managers) the call
        /// should use the [app_name] portion of the key to find the correct app object to hook to.
        /// </summary>
        /// <param name="sessionKey">The session id (which could be the user name - since its unique).</param>
        /// <param name="isTiedToGlobalApp">Set this to true if the calling app (server) is a type that should make the session app and global app share some facilities such
        /// as rule calls and event messaging.  Cost is there will be a more bogging app setup overhead for those constructs - if isTiedToGlobalApp
        /// is false those systems wont be synced with the global.</param>
        /// <returns></returns>
        IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp);
        /// <summary>
        /// startingSessionValues seeds the new session's data before any work runs in it.
        /// </summary>
        IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, IDictionary startingSessionValues);
        /// <summary>
        /// Binds the session to an already authenticated principal, without tying it to the global
        /// application.
        /// </summary>
        IApplication createSessionApplication(string sessionKey, ISecurityPrincipal currentPrincipal);
        /// <summary>
        /// Combines tying to the global application with a known principal.
        /// </summary>
        IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, ISecurityPrincipal currentPrincipal);
        /// <summary>
        /// The fullest overload, combining global tying, a principal and starting session values.
        /// </summary>
        IApplication createSessionApplication(string sessionKey, bool isTiedToGlobalApp, ISecurityPrincipal currentPrincipal, IDictionary startingSessionValues);

        /// <summary>
        /// Used by the key that was passed in to the 'createSessionApplication' call to end the session.  This should set up the shutdown of the session and
        /// all its support objects.
        /// </summary>
        /// <param name="sessionKey">The session id to end (the one that was passed to createSessionApplication()).</param>
        void appSessionComplete(string sessionKey);

        /// <summary>
        /// Sometimes the server could have restarted during a session or other event that has a rule execution for a client take
        /// a while. In those cases you can query if the session still exists before calling executeRule.
        /// </summary>
        /// <param name="sessionKey">The session id being used, aka the uid if in Web scenario.</param>
        /// <returns></returns>
        IApplication getExistingSession(string sessionKey);

        /// <summary>
        /// Used to execute a rule for a particular user session and rule manager instance.  Will be used by remote and browse callers.
        /// The multiCall arg can be set to control if the return should be an object (which would be an IResults or an XML string).
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="isTiedToGlobalApp"></param>
        /// <param name="userName"></param>
        /// <param name="additionalInfo">The IP address of the calling client.</param>
        /// <param name="instanceId"></param>
        /// <param name="currentCulture"></param>
        /// <param name="methodName"></param>
        /// <param name="ruleParams"></param>
        /// <param name="multiCall"></param>
        /// <returns></returns>
        IResults executeRule(string sessionId, bool isTiedToGlobalApp, string userName, INameAddressSupport additionalInfo, 
            string instanceId, string currentCulture, string methodName, ICollection ruleParams, bool multiCall);
        /// <summary>
        /// Single-call form, where ruleParams is passed as one object instead of a collection of
        /// calls.
        /// </summary>
        IResults executeRule(string sessionId, bool isTiedToGlobalApp, string userName, INameAddressSupport additionalInfo, 
            string instanceId, string currentCulture, string methodName, object ruleParams);
    }
}
