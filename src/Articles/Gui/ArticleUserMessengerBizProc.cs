/*
 * Lists the articles linked to the current user's messages. Each showData fetches the list first,
 * then hands display to the base class. The fetch runs getArticlesFromUserMessages with the
 * messenger's ActiveUserMessages as its only argument. The edit privilege is fixed at Edit, and
 * clearing dependent child processes does nothing.
 */
using System.Web.Security;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;

namespace Articles.Gui
{
    public class ArticleUserMessengerBizProc : BaseBusinessProcess
    {
        public ArticleUserMessengerBizProc(ActiveBizProc procState) : base(procState)
        {
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getArticlesFromUserMessages";
        }

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                return Swaf.Security.Privileges.Edit;
            }
        }

        public override void showData(ForceLevel level)
        {
            // The fetch runs whatever the ForceLevel is.
            getBizObjList(); // For now this is not refreshed when not forced, to cache this info in bizproc for session
            base.showData(level);
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            return new object[] { m_procState.BPC.Messenger.ActiveUserMessages };
        }

        protected override bool shouldCallGetBizObjListRule(object parentBizObjId)
        {
            // Returning true means the list rule runs even when there is no parent id.
            return true;
        }

        protected override void getBizObjList()
        {
            base.getBizObjList();
        }

        protected override void clearDependentChildBizProcs()
        {
        }
    }
}
