using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.Gui;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Security;

namespace BackupRestoreDeploy.Gui
{
    /// <summary>
    /// Business process for company backups: the update rule creates a backup, and a Restore action
    /// is added.
    /// </summary>
    public class CompanyBackupBizProc : BaseBusinessProcess
    {



        public CompanyBackupBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule         = "getCompanyBackups";
            m_getBizObjDetailsRule      = "getCompanyBackupDetails"; 
            m_updateBizObjRule          = "createCompanyBackup";
            m_deleteBizObjRule          = "deleteCompanyBackup";
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyBackupRestore");
            }
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            return new object[] {};
        }
        protected override void getBizObjList()
        {
            base.getBizObjList();

            // If no backups or no empty one on end, add an empty one so CSS's can 
            // allow addition of new restore in this window.
            if(m_bizobjs != null && (m_bizobjs.numElements == 0 || 
                !m_bizobjs[m_bizobjs.numElements - 1].isNew))
                m_bizobjs.Add(createNewBizObj());
        }
        protected override string BizObjTypeName
        {
            get{ return "CompanyBackup"; }
        }
        #region Event Handlers
        public void restoreCompany()
        {
            // Update restoreCompanies list, swap the backup and restore lists so that map to backupCompanies
            // for delete by UI, and call Restore.

            updateBizObj(true);
            // The two lists are swapped after saving, so the restore rule gets the chosen
            // companies under "backupCompanies".
            object backupCompanies = CurrentBizObj["backupCompanies"];
            CurrentBizObj.put("backupCompanies", CurrentBizObj["restoreCompanies"]);
            CurrentBizObj.put("restoreCompanies", backupCompanies);
            IResults res = App.ruleMgr.execute("restoreCompanyBackup", CurrentBizObj);
        }
        #endregion

        #region Overrides
        protected override bool shouldCallGetBizObjDetailsRule(object[] ruleParams)
        {
            // A null parameter array throws here rather than skipping the details rule.
            return ruleParams.Length > 0 && !Cmn.IsEmpty(ruleParams[0]);
        }

        #endregion

        /// <summary>
        /// Used to create any actions apart from CRUD, select actions that are set up for all business processes. 
        /// CRUD and Select actions should set the events setupRuleNames, createNewBizObj, getBizObjListRuleParameters
        /// and other delegated methods, so that it is not required to create individual actions for each called bizrules.
        /// </summary>
        protected override void setupActions()
        {
            // The base CRUD and select actions must exist first; Restore is added alongside them.
            base.setupActions();
            Actions.addAction(new GenericAction("Restore", true, new ActionTrigger(restoreCompany), this));
        }
    }

}
