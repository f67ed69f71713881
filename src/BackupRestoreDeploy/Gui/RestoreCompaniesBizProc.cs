/*
 * Supplies the company list for a backup-restore screen and requires the company backup/restore
 * privilege for editing. The base class loads the master list with the active company id and true
 * as rule parameters. The list is then rebuilt with a placeholder company first.
 */
using System;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.BizRule;

namespace BackupRestoreDeploy.Gui
{
    public class RestoreCompaniesBizProc: BaseBusinessProcess
    {
        // 1. Create new object
        public RestoreCompaniesBizProc(ActiveBizProc procState): base(procState)
        {}

        protected override void setupRuleNames()
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return (
                    CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyBackupRestore"));
            }
        }

        protected override Object[] getMasterBizObjListBizRuleParams(Object mlpid)
        {
            return (new Object[] {
                ActiveCompanyId,
                true });
        }

        protected override void setupMasterBizObjList()
        {
            base.setupMasterBizObjList();
            // Skipped when the base setup left m_bizobjs null, so no placeholder is added then.
            if (m_bizobjs != null)
            {
                IBizObjList listToRestore = ((MasterBaseBizObjList)m_bizobjs).MasterList;
                IBizObjList newList = App.bizObjMgr.createList(listToRestore.objectType.Name);

                // The placeholder is added before the loop, so it stays at index 0. The loaded
                // companies follow in their original order, and the rebuilt list replaces the
                // master list.
                IBizObj newCompany = App.bizObjMgr.create("Company");
                newCompany["id"] = new Swaf.BGuid.Guid(System.Guid.Empty);
                newCompany["name"] = "Do one-to-one restore";
                newList.Add(newCompany);

                foreach (IBizObj company in listToRestore)
                    newList.Add(company);

                ((MasterBaseBizObjList)m_bizobjs).MasterList = newList;
            }
        }
    }
}
