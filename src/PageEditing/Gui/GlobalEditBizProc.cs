/*
 * Acts as a parent for page-wide editing. Its edit privilege is whichever is greater: the
 * privilege for a configured app function, or the privilege of a named parent bizproc. Updating it
 * pushes the update to every dependent bizproc. It has no rules of its own and keeps no data.
 */
using System.Collections.Generic;
using Swaf;
using Swaf.Gui;
using Swaf.Security;
using Swaf.BizObj;

namespace PageEditing.Gui
{
    public class GlobalEditBizProc : BaseBusinessProcess
    {
        public GlobalEditBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {}

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                // Both start at None, so a missing app function name or parent bizproc adds
                // nothing to the result.
                Privileges parentPrivilege = Privileges.None;
                Privileges currrentPrivilege = Privileges.None;
                // The app function name set in this process's state wins; the application-wide
                // setting is used only when that name is empty.
                string currentPrivString = State.State["GlobalEditAppFunction"] as string;
                if (Cmn.IsEmpty(currentPrivString))
                {
                     currentPrivString = App.appData["GlobalEditAppFunction"] as string;
                }
                if (!Cmn.IsEmpty(currentPrivString))
                    currrentPrivilege = CurrentPrincipal.getPrivilege(currentPrivString);
                string parentBizProc = m_procState["GlobalEditParentBizProc"] as string;
                if (!Cmn.IsEmpty(parentBizProc))
                {
                    // A parent bizproc that is named but not active is ignored.
                    ActiveBizProc parentActiveBizProc = m_procState.BPC.getActiveBizProc(parentBizProc);
                    if( parentActiveBizProc != null )
                        parentPrivilege = parentActiveBizProc.BizProc.CurrentEditPrivilege;
                }
                // Compares the two enum values and returns the greater one; when neither source is
                // found the result is None.
                return currrentPrivilege > parentPrivilege ? currrentPrivilege : parentPrivilege;
            }
        }



        /// <summary>
        /// Only forwards the update to the dependents; this bizproc's own bizobj is not updated.
        /// </summary>
        public override void updateBizObj()
        {
            List<ActiveBizProc> depProcs = m_procState.BPC.getDependentBizProcs(State.Id);
            if (depProcs != null)
            {
                foreach (ActiveBizProc procState in depProcs)
                {
                    // Skips itself by reference, so it does not call back into this same method.
                    if ((object)procState.BizProc != this)
                        procState.BizProc.updateBizObj();
                }
            }
        }
    }
}
