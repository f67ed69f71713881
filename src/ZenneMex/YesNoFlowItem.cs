using Alronia;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.DataAccess;
using Swaf.Xml;
using ZenneMex;

namespace ZenneMex {
	/**********************************************************
	 * This is a sample flow item to show how to use the new flow item
	 * framework.
	 */
	public class YesNoFlowItem : IZenneMexItemType {
		/// <summary>
		/// Names the bizobj type and the display template for this flow item.
		/// </summary>
		public string BizObjType {get {return "YesNoFlowItem";}}
		public string DisplayTemplate {get {return "ZenneMex.Gui.AspNet.YesNoFlowItemDetails";}}
		/// <summary>
		/// Yes/no answers need no extra handling.
		/// </summary>
		public void processAnswer(IBizObj userResponse) { }
	}
}
