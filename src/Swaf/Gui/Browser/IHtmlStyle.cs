/*
 * Style of an HTML element; both properties are read-write strings.
 */
namespace Swaf.Gui.Browser
{
    public interface IHtmlStyle
    {
        string BackgroundColor { get; set; }
        string Display { get; set; }
    }
}
