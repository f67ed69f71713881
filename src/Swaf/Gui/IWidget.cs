namespace Swaf.Gui
{
    /// <summary>
    /// A widget that takes part in business processes.
    /// </summary>
    public interface IWidget
    {
        /// <summary>Gets the unique identifier for this widget.</summary>
        string WidgetId { get; }

		///<summary>Ids of the active bizprocs that are children of these widgets.</summary>
		string ParentBizProcIds { get; set; }

		/// <summary>
		/// The widget's role within its business process.
		/// </summary>
		BizProcWidgetType BizProcWidgetType { get; set; }

        /// <summary>
        /// True when the widget is shown.
        /// </summary>
        bool Visible { get; set; }
    }
}
