namespace Swaf.Gui
{
    ///<summary>A view hosting active business processes and widgets.</summary>
    public interface IBasicView
    {
        /// <summary>
        /// Called when a business process is created in the view.
        /// </summary>
        void BizProcCreated( ActiveBizProc bizProc );

        /// <summary>
        /// Called when a widget is created in the view.
        /// </summary>
        void WidgetCreated( ActiveWidget widget );

        /// <summary>
        /// Moves to the named view.
        /// </summary>
        void gotoView( string viewName );

        /// <summary>
        /// Name of the view.
        /// </summary>
        string ViewName { get; }

        /// <summary>
        /// Finds a widget by id.
        /// </summary>
        IWidget findWidget( string widgetId );

        /// <summary>
        /// Keeps a named value with the client until expiresOn; a null value removes it.
        /// </summary>
        void addEnvironmentVariable( string name, object val, System.DateTime expiresOn );

        /// <summary>
        /// Reads a value kept with addEnvironmentVariable, or null.
        /// </summary>
        string getEnvironmentVariable( string name );
    }
}
