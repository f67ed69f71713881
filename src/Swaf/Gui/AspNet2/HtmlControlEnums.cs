using System.Web;
using Swaf;
using Swaf.Logging;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// Designers use this to create HTML <DIV/> layers that have special meanings to the application. The most
    /// notable is a 'headerOnly' and 'footerOnly'. Such special layers place a page outside the general flow of 
    /// pages.
    /// </summary>
    /// <value>normal - this is the same as HTML <DIV> (normal flow html).</value>
    /// <value>headerOnly - defines a div layer that is the header at the top of a printer friendly page.</value>
    /// <value>footerOnly - defines a div layer that is the footer at the bottom of a printer friendly page.</value>
    public enum DivLayerType
    {
        normal,
        headerOnly,
        footerOnly
    }

    internal enum ConditionalType
    {
        equals,
        notEquals
    }

    public enum BrowserBrand
    {
        IE,
        FireFox,
        Safari,
        Chrome,
        Other
    }
}
