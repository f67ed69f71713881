namespace Swaf.Gui
{
    /// <summary>
    /// Any control that can take an inner template.  In most cases this interface
    /// represents a template container.
    /// </summary>
    public interface IInnerTemplateControl
    {
        /// <summary>
        /// The inner template.
        /// </summary>
        string Template { get; set; }
    }
}
