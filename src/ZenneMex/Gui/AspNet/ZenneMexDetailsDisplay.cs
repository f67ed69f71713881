/*
 * Details display whose template rule call gets one parameter, the options display template of the
 * FlowType held by the active parent business process.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Swaf.Gui;
using Swaf;
using Alronia.Gui.AspNet.Ajax;

namespace ZenneMex.Gui.AspNet {
	public class ZenneMexDetailsDisplay : PelvotoBizObjDisplay {

		protected override object[] getParameterForTemplateBizRuleCall() {
			ActiveBizProc activeBizProc = BPC.getActiveBizProc(ParentBizProcIds);
			IZenneMexType flowType = Cmn.callPropertyGet(activeBizProc.BizProc, "FlowType") as IZenneMexType;
			return new object[] { flowType.OptionsDisplayTemplate };
		}

		public ZenneMexDetailsDisplay() { }
	}
}
