namespace Swaf.Gui.Browser
{
    /// <summary>Wrapper around a list of child elements.</summary>
    public interface IHtmlElementList
    {
        /// <summary>
        /// Element at the given index.
        /// </summary>
        IHtmlElement this[int index] { get; }
        /// <summary>
        /// Number of elements.
        /// </summary>
        int Length { get; }
    }
}
