/*
 * Two business processes for SEO editing: meta tags for one page, and the company's URL
 * remappings. Both map their list, update and delete actions to rules and use the ManageArticles
 * privilege for editing. Both give each new bizobj an id from a newly constructed Guid. Both also
 * append such a new object to the fetched list, so the list carries one unsaved row. The meta tag
 * process appends that row only when its addNew state flag is true; the remapping process always
 * appends it.
 */
using System;
using System.Web.Security;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Guid = Swaf.BGuid.Guid;

namespace Seo.Gui
{
    public class PageMetaTagBizProc : BaseBusinessProcess
    {
        public PageMetaTagBizProc(ActiveBizProc procState) : base(procState)
        {
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getPageMetaTags";
            m_updateBizObjRule = "updatePageMetaTag";
            m_deleteBizObjRule = "deletePageMetaTag";
        }

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles");
            }
        }

        protected override string BizObjTypeName
        {
            get { return "MetaTag"; }
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // When the "pid" state value is empty, or is not a string, the host view's name is
            // used, so the tags belong to the current page.
            string pid = m_procState["pid"] as string;
            if (Cmn.IsEmpty(pid))
                pid = m_procState.BPC.HostView.ViewName;
            return new object[] { pid };
        }

        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            // This uses the same page id fallback as the list parameters, so an update is saved
            // under the page the list was read for. The rule receives the bizobj and then the page
            // id.
            string pid = m_procState["pid"] as string;
            if (Cmn.IsEmpty(pid))
                pid = m_procState.BPC.HostView.ViewName;
            return new object[] { bizObj, pid };
        }

        public override IBizObj createNewBizObj()
        {
            IBizObj bizObj =  base.createNewBizObj();
            bizObj.put("id", new Guid());
            return bizObj;
        }

        protected override IBizObjList getListFromBizRuleResults(IResults rc)
        {
            IBizObjList bizObjList = base.getListFromBizRuleResults(rc);
            // The row is added only after the base class has pulled the list out of the rule
            // results.
            if (Cmn.IsTrue(m_procState["addNew"]))
                bizObjList.Add(createNewBizObj());

            return bizObjList;
        }
    }

    public class CompanyUrlMappingBizProc : BaseBusinessProcess
    {
        public CompanyUrlMappingBizProc(ActiveBizProc procState) : base(procState)
        {
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getCompanyUrlRemappings";
            m_updateBizObjRule = "updateCompanyUrlRemappings";
            m_deleteBizObjRule = "deleteCompanyUrlRemapping";
        }

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles");
            }
        }

        protected override string BizObjTypeName
        {
            get { return "PageUrlMapping"; }
        }

        /// <summary>
        /// A single zero-length array is shared by every instance, because the remapping list rule
        /// takes no arguments.
        /// </summary>
        protected static object[] s_emptyParams = new object[] { };
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            return s_emptyParams;
        }

        public override IBizObj createNewBizObj()
        {
            IBizObj bizObj = base.createNewBizObj();
            bizObj.put("id", new Guid());
            return bizObj;
        }

        protected override IBizObjList getListFromBizRuleResults(IResults rc)
        {
            IBizObjList bizObjList = base.getListFromBizRuleResults(rc);
            // The blank row is appended on every fetch, with no flag controlling it.
            bizObjList.Add(createNewBizObj());
            return bizObjList;
        }
    }

}
