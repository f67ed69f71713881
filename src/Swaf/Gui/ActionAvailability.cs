namespace Swaf.Gui
{
    /// <summary>
    /// How an action is made available on the display.
    /// </summary>
    public enum ActionAvailability
    {
        /// <summary>
        /// Not yet set.
        /// </summary>
        notSet,
        /// <summary>
        /// The action is not shown.
        /// </summary>
        none,
        /// <summary>
        /// Shown but cannot be triggered.
        /// </summary>
        disabled,
        /// <summary>
        /// Shown and can be triggered.
        /// </summary>
        enabled,
    }
}
