/*
 * Manages a company's child companies. It lists the children of the given parent, or of the active
 * company when no parent is given, and creates new companies as children of the one currently
 * selected. Editing requires the SetupCompany privilege.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.Xml;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.BGuid;

namespace UserManagement.Gui {
	public class CompanyManagementBizProc : BaseBusinessProcess {

		public CompanyManagementBizProc(ActiveBizProc procState) : base(procState) { }

		#region property accessors

		protected override void setupRuleNames() {
			m_getBizObjListRule = "getChildCompanies";
			m_getBizObjDetailsRule = "getCompany";
			m_updateBizObjRule = "updateCompany";
			m_deleteBizObjRule = "deleteCompany";
		}

		public override IBizObj createNewBizObj() {
			IBizObj bizObj = App.bizObjMgr.create("Company");
			// When no company is selected, the new company gets no parentId.
			bizObj.put("id", new Swaf.BGuid.Guid());
			if (CurrentBizObj != null)
				bizObj.put("parentId", CurrentBizObj.get("id"));
			return bizObj;
		}

		public override Privileges CurrentEditPrivilege { get { return CurrentPrincipal.getPrivilege(@"AppFunctions.SetupCompany"); } }

		#endregion

		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
			return new object[] {
				parentId == null ? ActiveCompanyId : parentId
				, true };
		}
	}
}
