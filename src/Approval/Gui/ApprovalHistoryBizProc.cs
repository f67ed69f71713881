/*
 * Business process that lists approval history through the getApprovalHistoryView rule, falling
 * back to the current business object as the parent.
 */
using System;
using Swaf;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BGuid;

namespace Approval.Gui
{
    public class ApprovalHistoryBizProc : BaseBusinessProcess
    {
        public ApprovalHistoryBizProc(ActiveBizProc procState)
            : base(procState)
        {
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // With no parent id, the current object's id is used instead; the as-cast yields null
            // if that id is not a Swaf.BGuid.Guid.
            if (parentId == null)
                return base.getBizObjListRuleParameters(CurrentBizObj.get("id") as Swaf.BGuid.Guid, filterSort);

            return base.getBizObjListRuleParameters(parentId, filterSort);
        }

        public override Privileges CurrentEditPrivilege
        {
            get { return Privileges.ReadOnly | Privileges.Edit | Privileges.Add; }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getApprovalHistoryView";
         }
    }
}
