/*
 * Page contract exposing the BizProcCoordinator that BizProc controls use to locate their state.
 */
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
    public interface IPage : IBasicView
    {
        BizProcCoordinator BPC { get; }
    }
}
