namespace Swaf.Gui
{
    /// <summary>
    /// Defines unique identification behaviors for elements on the display.
    /// Kept in seperate interface as to not mix views with widgets.
    /// </summary>
    public interface IGuiElement : IDescriptive
    {
        /// <summary>Gets an identifying value that is unique within the client scope.</summary>
        string Id { get; }
    }
}
