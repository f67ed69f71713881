using System;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

namespace PageEditing.Gui
{
    /// <summary>
    /// Edits site menus. The menu being edited is kept in offline state under CurMenu so that
    /// unsaved changes survive between requests.
    /// </summary>
    public class MenuTypesBizProc : BaseBusinessProcess {
        public MenuTypesBizProc(ActiveBizProc procState) : base(procState) {
        }

        protected override void setupRuleNames() {
            m_getBizObjListRule = "getMenuTypes";
            m_getBizObjDetailsRule = "getMenuDetailsForEditing";
            m_updateBizObjRule = "updateMenuForEditing";
        }

        public override Privileges CurrentEditPrivilege { get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyConfiguration"); } }

        public override Swaf.BizObj.IBizObj getBizObj(object keyValue) {
            Swaf.BizObj.IBizObj menu = m_procState.OfflineState.State.get("CurMenu") as Swaf.BizObj.IBizObj;
            // The cached menu is reused only when its key matches. Otherwise it is reloaded and
            // replaces the cache. KeyValue must implement IComparable.
            if(menu != null && ((IComparable)menu.KeyValue).CompareTo(keyValue) == 0)  {
                return menu;
            } else {
                menu = base.getBizObj(keyValue);
                m_procState.OfflineState.State.put("CurMenu", menu);
                return menu;
            }
        }

        public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate) {
            // Always passes true for callAfterUpdate, whatever the caller asked for.
            IResults res = base.updateBizObj(obj, true);
            m_procState.OfflineState.State.put("CurMenu", null); //Clear out current menu so it will be reloaded if we edit it again.
            // Lists and child processes are dropped after a save so they reload from saved data.
            clearRetrievedData();
            clearDependentChildBizProcs();
            return res;
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
            // getMenuTypes takes no parameters. The shared empty array avoids allocating on each
            // call.
            return empty;
        }

        protected override bool shouldUpdateBizObj(System.Collections.Generic.List<IBizObjDisplay> detailDisplays) {
            //Dirty checking for this requires more sophistication than just saving when something is dirty
            //because the gui will clear out the bizprocs when the last child is removed. So saving will create
            //a default bizproc. 
            return true;
        }

        private static object[] empty = new object[]{};
    }
}
