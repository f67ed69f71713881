namespace Swaf.Gui.Browser
{
    /// <summary>Element with a value property.</summary>
    public interface IHtmlInput
    {
        /// <summary>
        /// The element's value.
        /// </summary>
        string Value { get; set; }
    }
}
