/*
 * An HTML element that also exposes its list of rows.
 */
namespace Swaf.Gui.Browser
{
    public interface IHtmlTable : IHtmlElement
    {
        IHtmlElementList Rows{ get; }
    }
}
