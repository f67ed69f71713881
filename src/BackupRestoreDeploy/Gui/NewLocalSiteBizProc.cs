/*
 * Supports a GUI business process for setting up a new local site. The constructor seeds an
 * in-progress CompanySwitchOptions object, and the base update path sends it to the
 * setupNewLocalSite rule. The overridden message hooks then report the result: success refreshes
 * the parent sites process, and a SiteSyncSetupFailure picks its message by failure reason.
 */
using System;
using System.Web;
using Swaf;
using Swaf.BGuid;
using Swaf.Config;
using Swaf.Container;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Alronia;

namespace BackupRestoreDeploy.Gui
{
	public class NewLocalSiteBizProc : BaseBusinessProcess
	{
		public NewLocalSiteBizProc (ActiveBizProc procState) : base (procState)
		{
			// An in-progress object already held in the process state is kept; a new blank one is
			// made only when none is present.
			if (m_procState.InProgressAddBizObj == null)
				m_procState.InProgressAddBizObj = createNewBizObj ();
		}
		
		protected override void setupRuleNames ()
		{
			m_updateBizObjRule = "setupNewLocalSite";
		}
		
		protected override string BizObjTypeName {
			get { return "CompanySwitchOptions"; }
		}

		public override Privileges CurrentEditPrivilege {
			//retrieving the current user's edit rights
			get {
				// With no principal, or a principal without additional info, the result is no
				// privilege and the principal is not asked.
				if (CurrentPrincipal == null || CurrentPrincipal.additionalInfo == null)
					return Privileges.None;
			  return CurrentPrincipal.getPrivilege ("AppFunctions.ManageCompanyBackupRestore");
			} //get
		} //property CurrentEditPrivilege()
		
		protected override void showUpdateSuccessfulMessage (IBizObj bizObj)
		{
			base.showUpdateSuccessfulMessage (bizObj);

			// The parent registered as sites is refreshed so its list shows the new site; when
			// there is no such parent this step is skipped.
			ActiveBizProc sitesProc = m_procState.getParentBizProc ("sites");
			if (sitesProc != null)
				sitesProc.BizProc.refreshData ();
			
			FlexiMap siteSyncSuccessful = new FlexiMap ();
			siteSyncSuccessful["siteUrl"] = bizObj.get("siteSyncUrl");
			displayMessage ("Info-SiteSyncCompletedSuccessfully", siteSyncSuccessful);
		} //method showUpdateSuccessfulMessage()
		
		protected override void showUpdateFailedMessage (IBizObj bizObj, Exception e)
		{
			// Only a SiteSyncSetupFailure produces a message here, and the base failure message is
			// not called. The key is built from the reason, so a reason named Timeout would give
			// Error-SiteSyncFailure_Timeout.
			SiteSyncSetupFailure sssf = e as SiteSyncSetupFailure;
			if (sssf != null) {
				string reason = sssf.FailureReason.ToString ();
				FlexiMap fm = new FlexiMap ();
				fm ["info"] = bizObj;
				fm ["errorMessage"] = e.Message;
				displayMessage ("Error-SiteSyncFailure_" + reason, fm);
			} 
		} //method showUpdateFailedMessage

	} //class NewLocalSiteBizProc
}
