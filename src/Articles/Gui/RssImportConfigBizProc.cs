/*
 * Manages RssImport objects through getRssImports, updateCompanyRssImport and
 * deleteCompanyRssImport, with edit rights taken from the principal's ManageCompany privilege.
 * After loading, the list is padded with one new object so a fresh entry is available to fill in.
 * That entry receives an id only when it is saved.
 */
using System;
using Swaf;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Container;

namespace Articles.Gui
{
       /// <summary>
        /// BizProc for handling Rss configuration.
        /// </summary>
        public class RssImportConfigBizProc : BaseBusinessProcess
        {
            public RssImportConfigBizProc(ActiveBizProc procState)
                : base(procState)
            {
            }

            /// <summary>
            /// Configures which rules should be used for which actions.
            /// </summary>
            protected override void setupRuleNames()
            {
                m_getBizObjListRule = "getRssImports";
                m_updateBizObjRule = "updateCompanyRssImport";
                m_deleteBizObjRule = "deleteCompanyRssImport";
            }

            public override Privileges CurrentEditPrivilege
            {
                get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageCompany"); }
            }

            /// <summary>
            /// Retrieves the list of BizObjs.
            /// </summary>
            protected override void getBizObjList()
            {
                base.getBizObjList();

                // Adds a new object only when the list is empty or its last item is not new, so
                // reloading does not stack a second blank entry; a null list is left as it is.
                if (m_bizobjs != null
                        && (m_bizobjs.Count == 0
                        || (m_bizobjs.Count>0 && !m_bizobjs[m_bizobjs.Count-1].isNew)))
                    m_bizobjs.Add(createNewBizObj());
            }

            public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
            {
                // New objects get a new Swaf.BGuid.Guid id just before the update rule runs;
                // existing objects keep their id.
                if (obj.isNew)
                    obj.put("id", new Swaf.BGuid.Guid());

                return base.updateBizObj(obj, callAfterUpdate);
            }

            protected override string BizObjTypeName
            {
                get { return "RssImport"; }
            }

            public override IBizObj createNewBizObj()
            {
                return base.createNewBizObj();
            }
        }
}
