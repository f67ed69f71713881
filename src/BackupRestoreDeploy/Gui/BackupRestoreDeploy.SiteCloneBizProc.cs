/*
 * Business process for cloning a site. It works on a SiteClone business object, saves through the
 * cloneSubSite rule and takes its edit privilege from ManageCompanyBackupRestore.
 */
using Swaf;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Gui;
using Swaf.Security;

namespace BackupRestoreDeploy.Gui
{
    public class SiteCloneBizProc : BaseBusinessProcess
    {
        #region constructors/destructors

        public SiteCloneBizProc(ActiveBizProc procState)
            : base(procState)
        {
            // The in-progress object lives in the shared process state, so a new one is created
            // only when the state doesn't already hold one, and an object being filled in is kept.
            if ( this.State.InProgressAddBizObj == null )
                this.State.InProgressAddBizObj = createNewBizObj();
        }

        #endregion

        #region protected_members

        protected override string BizObjTypeName
        {
            get
            {
                return "SiteClone";
            }
        }

        protected override void setupRuleNames()
        {
            m_updateBizObjRule = "cloneSubSite";
        }

        #endregion // protected_members

        #region public_members

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyBackupRestore");
            }
        }

        #endregion // public_members
    }
}
