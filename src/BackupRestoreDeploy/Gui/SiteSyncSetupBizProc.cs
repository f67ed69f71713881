/*
 * Runs the site-sync setup screen on top of BaseBusinessProcess. The list, detail, update and
 * delete rules are the sync rules, and the list is padded with a blank new record so a sync can be
 * added in place. Two extra actions start asynchronous sync rules that are registered under this
 * process's UsageId. While such a call is registered, IsSyncActive is true and both sync actions
 * are disabled. The syncComplete callback reports the synced site and reloads the data.
 */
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
    public class SiteSyncSetupBizProc : BaseBusinessProcess
    {
        public SiteSyncSetupBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }
        /// <summary>
        /// The base class's list, detail, save and delete plumbing runs the rules named here.
        /// </summary>
        protected override void setupRuleNames()
        {
            m_getBizObjListRule     = "getSiteSyncs";
            m_updateBizObjRule      = "updateSiteSync";
            m_deleteBizObjRule      = "deleteSiteSync";
            m_getBizObjDetailsRule  = "getSiteSyncDetail";
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                // With no signed-in user this returns None directly, so the principal is never
                // asked for the ManageSiteSync privilege.
                return CurrentUser == null ? 
                    Privileges.None : CurrentPrincipal.getPrivilege("AppFunctions.ManageSiteSync");
            }
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // The sync list rule takes no arguments, so parentId and filterSort are ignored.
            return new object[]{};
        }
        protected override void getBizObjList()
        {
            // After the base fills m_bizobjs, one blank record is appended unless the last one is
            // already new. Three saved syncs become three plus a blank, and a repeat call adds
            // nothing, so blanks never stack.
            base.getBizObjList();

            // If no sync's or no empty one on end, add an empty one so CSS's can 
            // allow addition of new sync in this window.
            if(m_bizobjs != null && (m_bizobjs.numElements == 0 || 
                !m_bizobjs[m_bizobjs.numElements - 1].isNew))
                m_bizobjs.Add(createNewBizObj());
        }
        protected override string BizObjTypeName
        {
            get{ return "SiteSync"; }
        }
        #region Event Handlers
        public void doSyncNow()
        {
            // The current record is saved first because only its id goes to doDataSync.
            updateBizObj(true);
            // "syncComplete" names the method on this object that receives the result. Registering
            // under UsageId is what makes IsSyncActive true.
            BizRuleObserverRegistry.Instance.createAsyncRuleCall(this.UsageId,
                "doDataSync", this, "syncComplete", null, 
                new object[] { CurrentBizObj["id"]});
            showData(ForceLevel.mustShowGetAllDataIfNeeded);
        }
        public void doPrimarySyncNow()
        {
            // Unlike doSyncNow, this passes no id and saves nothing first.
            BizRuleObserverRegistry.Instance.createAsyncRuleCall(this.UsageId,
                "doDataSyncWithPrimarySyncSettings", this, "syncComplete", null);
            // Recomputes availability at once so both sync actions turn disabled while the call is
            // registered.
            updateActionState();
        }
        public void syncComplete(UserAsyncRuleCall callInfo)
        {
            // The rule's results are read as SyncStatusInfo, and its SyncSiteUrl fills the siteUrl
            // placeholder of the success message.
            SyncStatusInfo si = callInfo.RuleGroup.CallResults as SyncStatusInfo;
            FlexiMap param = new FlexiMap();
            param["siteUrl"] = si.SyncSiteUrl;
            displayMessage("Info-SiteSyncCompletedSuccessfully", param);
            showData(ForceLevel.mustShowGetAllDataIfNeeded);
        }

        #endregion

        protected ActionAvailability GetSyncActionAvailability
        {
            get
            {
                // The checks run in order: privilege below Edit gives none, a running sync gives
                // disabled, otherwise enabled. For example, a user with Edit while a call is
                // pending for this UsageId gets disabled.
                return CurrentEditPrivilege < Privileges.Edit ? ActionAvailability.none :
                       IsSyncActive ? ActionAvailability.disabled :
                       ActionAvailability.enabled;
            }
        }
        public override void updateActionState()
        {
            // The chained assignment gives both sync actions the same availability value.
            base.updateActionState();
            ((GenericAction)Actions["DoSyncNow"]).Availability =
                ((GenericAction)Actions["DoPrimarySyncNow"]).Availability =
                GetSyncActionAvailability;
        }
        protected override void setupActions()
        {
            base.setupActions();
            // These action names are the keys used by updateActionState and the line below, so
            // they must match.
            Actions.addAction(new GenericAction("DoSyncNow", true, new ActionTrigger(doSyncNow), this));
            Actions.addAction(new GenericAction("DoPrimarySyncNow", true, new ActionTrigger(doPrimarySyncNow), this));
            ((GenericAction)Actions["DoSyncNow"]).Availability =
                ((GenericAction)Actions["DoPrimarySyncNow"]).Availability =
                GetSyncActionAvailability;
        }

        #region Helpers
        protected bool IsSyncActive
        {
            get
            {
                // A call started by either action counts, since both register under the same
                // UsageId.
                return BizRuleObserverRegistry.Instance.getAsyncRuleCallForUsageId(UsageId) != null;
            }
        }

        #endregion
    }
}
