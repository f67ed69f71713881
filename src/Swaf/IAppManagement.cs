using System.Collections;

namespace Swaf
{
    /// <summary>
    /// The delegate types used for giving a class method as a callback for registering startup, shutdowns, etc.
    /// </summary>
    public delegate void AppShutdownRequest(IApplication app);
    /// <summary>
    /// Takes the session's application so handlers can reach that session's data while it shuts
    /// down.
    /// </summary>
    public delegate void SessionShutdownRequest(IApplication app);
    /// <summary>
    /// Raised with the global application once startup has finished.
    /// </summary>
    public delegate void AppStartRequest(IApplication app);
    /// <summary>
    /// Raised with the new session's application when a user session begins.
    /// </summary>
    public delegate void SessionStartRequest(IApplication app);

    /// <summary>
    /// Interface definition for App Management concepts from the global level.
    /// Covers sessions, session management, lifecycles (start and shutdown), and execution of application work
    /// </summary>
    public interface IAppManagement : ISessionAppManagement
    {
        /// <summary>
        /// The dictionary of sessions currently ongoing.
        ///                      KEY<string>            VALUE<IApplication>
        ///                      ([session id]              [IApplication session instance])
        /// </summary>
        IDictionary Sessions
        {
            // Keyed by the session id passed to createSessionApplication.
            get;
        }


        /// <summary>
        /// Shut down the application. Will cause all existing sessions to be shut down.
        /// </summary>
        void shutdown();

        /// <summary>
        /// The global application shutdown event signifying the end of the global app.  The shutdown
        /// procedure is started in the 'shutdown()' method call.
        /// Any shutdown code you need to run should be setup to run once while subscribing to this event.
        /// </summary>
        event AppShutdownRequest OnAppShutdown;

        /// <summary>
        /// The global application startup event.  Call this event afterward when anything in particular that needs to happen
        /// after the app has started.  App is registered in the BasicServerStateManager.
        /// </summary>
        event AppStartRequest OnAppStart;

        /// <summary>
        /// The session shutdown event.  Any shutdown procedures specific to a session instead of the global application.
        /// All session events will certainly fire when a global application shutdown is going on.  This will be subscribed
        /// to whenever a new user is logged in (validated) and using the application.
        /// Create session library support code here.  this event's purpose is for the app writer to run some global application based shutdown
        /// code - not for user specific changes (use unloadUserSession instead).
        /// </summary>
        event SessionShutdownRequest OnSessionShutdown;

        /// <summary>
        /// The global session startup event. Called whenever a user session is started (user logged in).
        /// Create session support code here.
        /// </summary>
        event SessionStartRequest OnSessionStart;
    }
}
