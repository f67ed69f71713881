/*
 * Lists take items for review for one flow type, named by the process state's flowType and
 * defaulting to Survey. That name is passed to the list rule with the parent id, sets the Manage
 * privilege required for edits, and selects the IZenneMexType whose options type is the object
 * type shown.
 */
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.Xml;
using Swaf;
using Alronia;


namespace ZenneMex.Gui {
	public class ZenneMexTakeItemsReviewBizProc : BaseBusinessProcess {
		public ZenneMexTakeItemsReviewBizProc(ActiveBizProc procState) : base(procState) {}

		protected IZenneMexType m_flowType = null;
		protected bool m_creatingCategory = false;
		protected static string s_defaultFlowTypeName = "Survey";

		protected override void setupRuleNames() {
			m_getBizObjListRule = "getZenneMexTakeItemsForReview";
		}

		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
			return new object[] {parentId, FlowTypeName};
		}

        /// <summary>
        /// e.g. flowType Quiz requires AppFunctions.ManageQuiz.
        /// </summary>
        public override Privileges CurrentEditPrivilege { get { return CurrentPrincipal.getPrivilege("AppFunctions.Manage" + FlowTypeName); } }
		protected string FlowTypeName {get {
			string mnuEntryType = m_procState["flowType"] as string;
			return Cmn.IsEmpty(mnuEntryType)  ? ZenneMexTakeItemsReviewBizProc.s_defaultFlowTypeName : mnuEntryType;
		}}

		protected override string BizObjTypeName {get {
			return (m_creatingCategory) ? base.BizObjTypeName : FlowType.OptionsBizObjType;
		}}

		protected IZenneMexType FlowType { get {
			// Created from the ZenneMexTypes factory on first use and then cached, so later
			// flowType changes are ignored; a failed cast leaves null and is retried on the next
			// access.
			if (m_flowType == null) m_flowType = App.factories["ZenneMexTypes"].createFromNickName(FlowTypeName) as IZenneMexType;
			return m_flowType;
		}}
	}
}
