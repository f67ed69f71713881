using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui.AspNet2;

using Alronia;
using Alronia.Gui;
using Alronia.Gui.AspNet;
using Alronia.Gui.AspNet.Ajax;

namespace ZenneMex.Gui.AspNet
{
    public class ZenneMexTakeItemReviewListDisplay : Alronia.Gui.AspNet.Ajax.ComplexBizObjListDisplay
    {
        //-------------------------------------------------------------------------
        public ZenneMexTakeItemReviewListDisplay() : base()
        {
        }
        
        //-------------------------------------------------------------------------
        public ZenneMexTakeItemReviewListDisplay(ActiveWidget widget) : base(widget)
        {
        }
        
		//-------------------------------------------------------------------------
        protected override object[] getParameterForTemplateBizRuleCall()
        {
            // The template business rule receives the parent process's FlowType as its only
            // argument; a property that is missing or not an IZenneMexType arrives as null.
            ActiveBizProc bp = BPC.getActiveBizProc(ParentBizProcIds);
            IZenneMexType flowType = Cmn.callPropertyGet(bp.BizProc, "FlowType") as IZenneMexType;
			return new object[] { flowType };
        }

    }
}
