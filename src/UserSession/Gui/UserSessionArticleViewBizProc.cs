/*
 * Lists user session article views through the getUserSessionArticleViews rule, passing only the
 * parent id, so the filter and sort argument is not used. Editing is governed by the current
 * principal's ManageUserSession privilege.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Resource;
using Swaf.Gui;
using Swaf.Security;

namespace UserSession.Gui
{
    public class UserSessionArticleViewBizProc : BaseBusinessProcess
    {
        public UserSessionArticleViewBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return this.CurrentPrincipal.getPrivilege("AppFunctions.ManageUserSession");
            }
        }

        protected override void setupRuleNames()
        {
            this.m_getBizObjListRule = "getUserSessionArticleViews";
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            return new object[] { parentId };
        }
    }

}
