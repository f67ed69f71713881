namespace Swaf.Gui
{
    ///<summary>
    /// An enumeration of types that we have internally defined.
    ///</summary>
    public enum GuiType
    {
        ///<summary>Future support.  Roughly equal to a typeof( object ) type declaration.</summary>
        Unknown,

        /// <summary>
        /// Windows Forms.
        /// </summary>
        WinForm,
        /// <summary>
        /// An embedded browser.
        /// </summary>
        Browser,
        /// <summary>
        /// GDI drawing.
        /// </summary>
        GDI,
        /// <summary>
        /// ASP.NET.
        /// </summary>
        AspNet,
    }
}
