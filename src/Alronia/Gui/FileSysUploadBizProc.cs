/*
 * Backs an upload form with six blank FileSysFile entries, ids "0" to "5", and saves each one
 * through the "updateFileSysFile" rule after stamping it with the cache and directory from the
 * process state.
 */
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Resource;
using Swaf.Security;

namespace Alronia.Gui
{
    public class FileSysUploadBizProc : BaseBusinessProcess
    {
        public FileSysUploadBizProc(ActiveBizProc procState) : base(procState)
        {
        }
        
        protected override void getBizObjList()
        {
            m_retrievedCurrentBizObj = true;

            m_bizobjs = App.bizObjMgr.createList("FileSysFile");
            
            for (int i = 0; i < 6; i++)
                m_bizobjs.insertNew().put("id", i.ToString());
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return Privileges.Edit;
            }
        }

        protected override void setupRuleNames()
        {
            m_updateBizObjRule = "updateFileSysFile";
        }

        public override void updateBizObj()
        {
            base.updateBizObj();
        }

        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            // "cid" supplies the cache name, and "dir" supplies the colon-separated folder that
            // the save rule reads as parentName.
            string cacheName = m_procState.get("cid") as string;
            object dirName = m_procState.get("dir");

            bizObj.put("cacheName", cacheName);
            bizObj.put("parentName", dirName);

            return new object[]{bizObj};
        }
    }
}
