/*
 * Lists user sessions and loads one session's details, with edits gated on the current principal's
 * "AppFunctions.ManageUserSession" privilege. The list rule receives an options map built from
 * process state, followed by the unchanged filter and sort object.
 */
using System;
using Swaf;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BizObj;

namespace UserSession.Gui
{
    public class UserSessionBizProc : BaseBusinessProcess
    {
        public UserSessionBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageUserSession"); }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getUserSessions";
            m_getBizObjDetailsRule = "getUserSessionDetail";
        }

        /// <summary>
        /// Builds list options from the state: a detail level (string or enum, Summary by default)
        /// and a page size (25 by default).
        /// </summary>
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
           
            Swaf.Container.FlexiMap listOptions = new Swaf.Container.FlexiMap();

            // The level is read from the process state's own state map. A string must name a
            // DetailLevel member exactly, or Enum.Parse throws. Any other value falls back to
            // idAndTitlePlus.
            object detailIdx = base.State.State.get("listDetailLevel");
            if (detailIdx is string)
                detailIdx = (DetailLevel)Enum.Parse(typeof(DetailLevel), (string)detailIdx);
            DetailLevel detailLevel = detailIdx is DetailLevel ?
                                (DetailLevel)detailIdx : DetailLevel.idAndTitlePlus;

            int pageSize = 25;
            // A value that fails to parse gives 0, not 25, because TryParse sets its out value to
            // zero on failure; for example, "abc" gives 0.
            if (m_procState.get("pageSize") != null)
                int.TryParse(m_procState.get("pageSize").ToString(), out pageSize);


            listOptions.put("listDetailLevel", detailLevel);
            listOptions.put("pageSize", pageSize);
            return new object[] { listOptions, filterSort };
        }

        public override IBizObj CurrentBizObj
        {
            get { return base.CurrentBizObj; }
        }
    }
}
