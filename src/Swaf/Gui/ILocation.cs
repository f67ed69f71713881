using Swaf.Gui;

namespace Swaf.Gui
{
    /// <summary>
    /// A place on the display where a widget can be shown.
    /// </summary>
    public interface ILocation
    {
        ///<summary>Gets a unique identifier for this address.</summary>
        string locationAddress { get; }

        /// <summary>
        /// The parent element of this location.
        /// </summary>
        object ParentElement { get; }
    }
}
