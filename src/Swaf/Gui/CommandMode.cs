namespace Swaf.Gui
{
    ///<summary>The display state of a command.</summary>
    public enum CommandMode
    {
        /// <summary>
        /// The command's display modes.
        /// </summary>
        Normal,
        Highlighted,
        /// <summary>
        /// The selected mode.
        /// </summary>
        Selected,
    }
}
