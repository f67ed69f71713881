using System;
using System.IO;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;

namespace Articles.Gui
{
	public class ArticleAttachmentBizProc : BaseBusinessProcess
	{
		public ArticleAttachmentBizProc (ActiveBizProc procState) : base (procState)
		{
		}

		protected override void setupRuleNames ()
		{
			m_getBizObjListRule = "getArticleAttachmentGroupFiles";
			m_updateBizObjRule = "updateArticleAttachmentGroupFile";
			m_deleteBizObjRule = "deleteArticleAttachmentGroupFile";
		}

		public override Privileges CurrentEditPrivilege {
			//retrieving the current user's edit rights
			get { return CurrentPrincipal.getPrivilege ("AppFunctions.ManageArticles"); }
		} //property CurrentEditPrivilege
		
		protected override void getBizObjList ()
		{
			base.getBizObjList ();
			
			// An empty list gets one blank attachment so the edit form always has a row to show; a
			// null list is left alone.
			if (m_bizobjs != null && m_bizobjs.Count == 0)
				m_bizobjs.Add (createNewBizObj ());
		} //method getBizObjList()

		/// <summary>
		/// This will create a blank biz object. This can then be displayed in a edit
		/// form to allow information to be added to it and then it is commited to the
		/// database with CommitTransaction.
		/// </summary>
		public override IBizObj createNewBizObj ()
		{
			IBizObj bizObj = App.bizObjMgr.create ("ArticleFileAttachment");
			// Each new attachment gets a fresh id before it is saved.
			bizObj ["id"] = new Guid ();
			return bizObj;
		} //method createNewBizObj()

		public void addArticleAttachment (object fileInfo)
		{
			IBizObj cacheFileInfo = (IBizObj)fileInfo;
			
			IBizObj attachInfo = App.bizObjMgr.create ("ArticleFileAttachment");
			attachInfo ["id"] = new Guid ();
			// The article and file group come from the process state values "artId" and "pid".
			attachInfo ["articleId"] = m_procState ["artId"];
			attachInfo ["fileGroupId"] = m_procState ["pid"];
			attachInfo ["fileCacheName"] = cacheFileInfo ["cacheName"];
			// The cache path is joined from parent and name, and each ':' is replaced with the
			// platform's directory separator.
			attachInfo ["filePathName"] = Cmn.pathCombine ((string)cacheFileInfo ["parentName"], (string)cacheFileInfo ["name"]).Replace(':', Path.DirectorySeparatorChar);
			
			App.ruleMgr.execute ("addArticleAttachmentGroupFile", attachInfo);
		} //method addArticleAttachment()

		protected override void setupActions ()
		{
			base.setupActions ();
			// The action is enabled only for users with some edit right over articles;
			// updateActionState later hides it when editing is not allowed.
			Actions.addAction (new GenericAction ("AddAttachment", true, (CurrentEditPrivilege > Privileges.None), this, new ActionParamTrigger (addArticleAttachment)));
		}


		public override void updateActionState ()
		{
			//call the base updateActionState method first so the action list is reset
		  base.updateActionState ();
			
			((GenericAction)Actions ["AddAttachment"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
		} //method updateActionState()
			

	} //class ArticleAttachmentBizProc
}
