using System.Collections.Generic;
using System.Collections;
using Swaf.Logging;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Resource;
using Swaf.Security;
using Swaf.Gui;
using Swaf.Config;
using Swaf.Call;
using Swaf.Container;

namespace Swaf
{
    /// <summary>
    /// Interface definition for the application level and session or user session level.
    /// </summary>
    public interface IApplication
    {
        #region Managers
        /// <summary>
        /// Traditional Audit interface
        /// </summary>
        IAudit Audit
        {
            // Audit facility for the application or session this instance represents.
            get;
        }

        /// <summary>
        /// Traditional logging interface
        /// </summary>
        ILog Log
        {
            get;
        }

        /// <summary>
        /// Traditional trace interface
        /// </summary>
        ITrace Trace
        {
            get;
        }

        /// <summary>
        /// Business object manager
        /// </summary>
        IBizObjManager bizObjMgr
        {
            get;
        }

        /// <summary>
        /// Business rule manager
        /// </summary>
        IRuleManager ruleMgr
        {
            get;
        }

        /// <summary>
        /// Resource manager
        /// </summary>
        IResourceManager resMgr
        {
            get;
        }

        /// <summary>
        /// Display and manipulation interface manager
        /// </summary>
        IGuiManager guiMgr
        {
            get;
        }

        /// <summary>
        /// Security/Authentication/Authorization manager
        /// </summary>
        ISecurityManager securityMgr
        {
            get;
        }   
        #endregion

        /// <summary>
        /// The maintained application data.  Good for storing settins like connection strings, etc.
        /// </summary>
        IMap appData
        {
            // Application-wide values such as connection strings, shared across sessions.
            get;
        }

        /// <summary>
        /// The maintained session data.  Only available at the Session level of the application.
        /// Keep in mind that many classes can be 'borrowed' for use for the Session api, so if used at the application level its existance will be temporary
        /// </summary>
        IMap sessionData
        {
            // Per-session values. At application level this map may be short-lived, as the
            // existing note warns.
            get;
        }

        /// <summary>
        /// The current session id.  Useful for logging and session identification.
        /// </summary>
        string sessionId
        {
            get;
        }

        /// <summary>
        /// All the factories (instance creation around reflection) that have been registered.
        ///                      KEY<string>            VALUE<IClassFactory>
        ///                      ([factory name]        [factory instance])
        /// </summary>
        IDictionary factory
        {
            // Keyed by factory name, holding IClassFactory instances. The same factories are
            // reachable through the factories property.
            get;
        }


        /// <summary>
        /// A collection of all of the factories.
        /// </summary>
        IFactoryManager factories
        {
            get;
        }

        /// <summary>
        /// Returns true if the session is a valid session (also returns true if application is sessionless).  
        /// Sessions can be in an 'invalid' state if:
        ///         (1) Using a FileBasedSessionManager: The store for the session on disk has been deleted
        ///                -Main guess as to the cause of this is rouge cleanup scripts/services removing files after 1 day
        /// </summary>
        bool isValidSession
        {
            // True for sessionless applications too, so a false value means a session existed and
            // its state was lost.
            get;
        }



        /// <summary>
        /// Convenience object to give access to typical items needed 
        /// while handling a request.  this is set during the IServerStateManager's
        /// getAppDelegate() call. remoteSessionApp is used for distributed systems
        /// so a proxy session app can also get the principalWasReset event from
        /// the client. 
        /// </summary>
        ISessionInfo sessionInfo
        {
            // Set during the server state manager's getAppDelegate call, so it is only meaningful
            // while a request is being handled.
            get;
        }

        /// <summary>
        /// Shows if application was created by a remote caller (like an Swaf.Remote.Server)
        /// and is tied to that calling application.
        /// </summary>
        bool isTiedToRemoteGlobalApp
        {
            // Settable so the remote caller that creates the application can mark it as tied to
            // its global application.
            get;
            set;
        }

        /// <summary>
        /// Shows if the application is running in browse mode.
        /// </summary>
        bool inBrowseMode
        {
            get;
        }
    }
}
