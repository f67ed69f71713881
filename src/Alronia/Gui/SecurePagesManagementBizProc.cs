/*
 * Lists, updates and deletes the SecurePage records through the rules named in setupRuleNames.
 * Editing rights come from the principal's AppFunctions.ManagePageSecurity privilege. After the
 * list loads, one unsaved record is added to the end of it so that a new page can be entered in
 * the same list.
 */
using System;
using Swaf.Security;
using Swaf.Gui;
using Swaf.Container;
using Alronia;
using Swaf.BizObj;

namespace Alronia.Gui
{
    public class SecurePagesManagementBizProc : BaseBusinessProcess
    {
        public SecurePagesManagementBizProc(ActiveBizProc procState) : base(procState) { }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getSecurePages";
            m_updateBizObjRule = "updateSecurePage";
            m_deleteBizObjRule = "deleteSecurePage";
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManagePageSecurity");
            }
        }

        protected override string BizObjTypeName
        {
            get
            {
                return "SecurePage";
            }
        }

        /// <summary>
        /// Each new record gets a fresh id and the active company's id, so it is ready to save
        /// under that company.
        /// </summary>
        public override IBizObj createNewBizObj()
        {
            IBizObj retVal = App.bizObjMgr.create(BizObjTypeName);
            retVal["id"] = new Swaf.BGuid.Guid();
            retVal["companyId"] = ActiveCompanyId;
            return retVal;
        }

        /// <summary>
        /// The list rule is called with no arguments, so no parent id or filter is passed on to it.
        /// </summary>
        protected override object[] getBizObjListRuleParameters(object parentId, Swaf.BizObj.IBizObj filterSort)
        {
            return new object[0];
        }

        protected override void getBizObjList()
        {
            base.getBizObjList();
            // The blank record is added only when the base call produced a list; an empty list
            // ends up with just that one entry.
            if( m_bizobjs != null )
                m_bizobjs.Add(createNewBizObj());
        }
    }
}
