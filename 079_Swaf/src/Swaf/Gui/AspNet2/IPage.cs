using System.Web;
using Swaf.Cfg;
using Swaf;
using Swaf.Logging;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Callback;
using Swaf.Gui;
using System.Web.UI;
using System.Web.UI.WebControls;
using Swaf.Gui.AspNet;

namespace Swaf.Gui.AspNet2
{
    public interface IPage : IBasicView
    {
        BizProcCoordinator BPC { get; }
    }
}
