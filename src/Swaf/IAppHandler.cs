namespace Swaf
{
    /// <summary>
    /// Interface to be implemented by presentation layer objects that can accept application errors and misc information.
    /// </summary>
    public interface IAppHandler
    {
        /// <summary>
        /// The name of the application that is associated with the handler.  Will be set by BaseGridManager.setup()
        /// </summary>
        string appName
        {
            // Assigned by BaseGridManager.setup, so it is only reliable after setup has run.
            get;
            set;
        }

        /// <summary>
        /// The name of the current application view associated with the handler.  Will be set by BaseGridManager.setup()
        /// Some systems can't remember (or care to care) of the current view ids.
        /// </summary>
        string viewName
        {
            // Also set during setup. It may go stale in systems that do not track the current
            // view.
            get;
            set;
        }

        /// <summary>
        /// Handle a system error.
        /// </summary>
        /// <param name="title">The title of the error window or notice</param>
        /// <param name="msg">the main error message (surface level warning for the presentation interface)</param>
        /// <param name="errorDetailsXML">User details for the error, if applicable (usually there is a button that views
        /// more details - this is the Xml content for that window).
        /// </param>
        /// <param name="buttons">The buttons to display with the message (such as Ok, Cancel, etc)  Not all buttons are supported in all implementations</param>
        void displayError(string title, string msg, string errorDetailsXML, AppHandlerButton buttons);

        /// <summary>
        /// Handle a simple status message (informational)
        /// </summary>
        /// <param name="msg">The message</param>
        void statusMessage(string msg);

        /// <summary>
        /// Handle a message toast (modal dialog)
        /// </summary>
        /// <param name="title">Title of the dialog (if applicable)</param>
        /// <param name="msg">The toast message</param>
        void messageBox(string title, string msg);

        /// <summary>
        /// Asks the presentation layer to show the named view.
        /// </summary>
        void navigateToView(string viewName);
    }

    /// <summary>
    /// Application error message button types
    /// </summary>
    public enum AppHandlerButton
    {
        /// <summary>
        /// A single Ok button
        /// </summary>
        OkButton
    }
}
