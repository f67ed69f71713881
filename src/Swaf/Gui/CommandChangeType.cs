namespace Swaf.Gui
{
    ///<summary>Command state changes that would be interesting to listen for.</summary>
    public enum CommandChangeType
    {
        /// <summary>
        /// The enabled state changed.
        /// </summary>
        Enabled,
        /// <summary>
        /// Text or image changed.
        /// </summary>
        DisplayInfo,
    }
}
