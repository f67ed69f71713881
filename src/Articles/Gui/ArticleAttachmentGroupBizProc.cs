/*
 * Drives the list and edit screen for an article's attachment groups. It picks the list, update
 * and delete rule names from process state and requires the article management privilege for
 * edits. After each fetch it puts a blank new group at the end of the list, so there is a fresh
 * row to fill in.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.BGuid;
using Swaf.Xml;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Security;

namespace Articles.Gui {
	public class ArticleAttachmentGroupBizProc : BaseBusinessProcess {

		public ArticleAttachmentGroupBizProc(ActiveBizProc procState) : base(procState) { }

		#region property accessors

		protected override void setupRuleNames() {
			// Matches "true" without regard to case; a missing includeFiles value compares
			// unequal, so the plain group list rule is used.
			bool originatorOnly = string.Compare((string)m_procState.get("includeFiles"), "true", true) == 0;

			m_getBizObjListRule = originatorOnly ? "getArticleAttachmentGroupsWithFiles" : "getArticleAttachmentGroups";
			m_updateBizObjRule = "updateArticleAttachmentGroup";
			m_deleteBizObjRule = "deleteArticleAttachmentGroup";
		}

		public override Privileges CurrentEditPrivilege {
			get { return CurrentPrincipal.getPrivilege(@"AppFunctions.ManageArticles"); }
		}
		#endregion

		protected override void getBizObjList() {
			base.getBizObjList();
			// Appends a blank group when the list is empty or its last item is already saved; if
			// the last item is still new, no second blank one is added.
			if (m_bizobjs != null && (m_bizobjs.Count == 0 || (m_bizobjs.Count > 0 && !m_bizobjs[m_bizobjs.Count - 1].isNew)))
				m_bizobjs.Add(createNewBizObj());
		}

		public override IBizObj createNewBizObj() {
			IBizObj bizObj = App.bizObjMgr.create("ArticleAttachmentGroup");
			// Empty guids leave the group id and its authorized and unauthorized article links
			// unassigned, while the owning article comes from the pid state value.
			bizObj.put("id", new Swaf.BGuid.Guid(System.Guid.Empty));
			bizObj.put("articleId", m_procState.get("pid"));
			bizObj.put("authorizedArticleId", new Swaf.BGuid.Guid(System.Guid.Empty));
			bizObj.put("unauthorizedArticleId", new Swaf.BGuid.Guid(System.Guid.Empty));
			return bizObj;
		}
	}
}
