/*
 * Business process for managing editable pages; it binds the list, details, update and delete
 * steps to the page editor rules and works on StandAloneArticleListPageInfo objects.
 */
using Swaf;

using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf.Xml;
using Swaf.BGuid;

using Alronia;

namespace PageEditing.Gui
{
    public class PageEditingManagementBizProc : Swaf.Gui.BaseBusinessProcess
    {
        public PageEditingManagementBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {
            this.m_getBizObjListRule = "getPagesAvailableForEditing";
            this.m_getBizObjDetailsRule = "getPageEditorDetails";
            this.m_updateBizObjRule = "updateEditedPage";
            this.m_deleteBizObjRule = "deleteEditedPage";
        }

        public override Privileges CurrentEditPrivilege
        {
            // Edit rights are whatever the current principal holds for ManageCompanyConfiguration,
            // so they can differ per user.
            get { return base.CurrentPrincipal.getPrivilege("AppFunctions.ManageCompanyConfiguration"); }
        }

        // override this method if you need to add parameters to the rule call
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // The list rule is called with no arguments, so parentId and filterSort have no effect
            // here.
            return new object[] { };
        }

        protected override string BizObjTypeName
        {
            get { return "StandAloneArticleListPageInfo"; }
        }
    }
}
