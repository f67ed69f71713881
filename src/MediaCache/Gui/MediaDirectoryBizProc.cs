/*
 * Lists and edits media directories below a parent id, with edit rights taken from the
 * MediaCacheManagement privilege. A new directory is created under the current one by copying the
 * current directory's keyName as parentName, along with its cacheName.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Security;

namespace MediaCache.Gui
{
    public class MediaDirectoryBizProc : BaseBusinessProcess
    {
        public MediaDirectoryBizProc(ActiveBizProc procState) : base(procState) { }

        public override Privileges CurrentEditPrivilege
        {
            get 
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.MediaCacheManagement");
            }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getMediaItemDirectories";
            m_updateBizObjRule = "updateMediaDirectory";
            m_deleteBizObjRule = "deleteMediaDirectory";
        }

        protected override object[] getDeleteRuleParameters(object bizObjKey)
        {
            // The delete rule receives the whole object, so the object is refreshed first rather
            // than only its key being passed.
            updateBizObj(true);
            return new object[] { CurrentBizObj };
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // Only the parent id is passed; filter-sort criteria are not used.
            return new object[] { parentId };
        }

        protected override string BizObjTypeName
        {
            get { return "MediaItemDirectory"; }
        }

        public override Swaf.BizObj.IBizObj createNewBizObj()
        {
            IBizObj newObj = this.App.bizObjMgr.create(this.BizObjTypeName);
            newObj.put("parentName", this.CurrentBizObj["keyName"]);
            newObj.put("cacheName", this.CurrentBizObj["cacheName"]);
            return newObj;
        }

        public override void updateBizObj()
        {
            // List controls are refreshed after saving so the changed directory appears.
            base.updateBizObj();
            this.refreshListControls();
        }

    }
}
