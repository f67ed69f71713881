namespace Swaf.Gui
{
    ///<summary>A widget that triggers one or more actions.</summary>
    public interface IActionTrigger : IWidget
    {
        /// <summary>
        /// The actions this widget triggers.
        /// </summary>
        string Actions { get; set; }

        /// <summary>
        /// Updates the widget from the state of its actions.
        /// </summary>
        void setupStateFromActions();
    }
}
