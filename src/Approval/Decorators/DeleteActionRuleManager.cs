/*
 * Approval decorator for delete rules. Its pre-execution hook asks ApprovalDecoratorActionHelper,
 * with action type "Delete", whether the rule may run.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Approval.Decorators
{
    public class DeleteActionRuleManager : ApprovalBaseRuleDecorator
    {
        /// <summary>
        /// Starts empty rather than null, so the helper's approval checks still run when
        /// approvalInfo has no parentFieldId.
        /// </summary>
        protected string m_parentFieldName = "";

        public DeleteActionRuleManager(IBizObj ruleInfo, IBizObj approvalInfo)
                : base(ruleInfo, approvalInfo)
        {
            if (approvalInfo != null)
                if (approvalInfo.containsField("parentFieldId"))
                    m_parentFieldName = approvalInfo.get("parentFieldId").ToString();
        }

        protected override bool executePreRuleExecution(IRunningRule info)
        {
            ApprovalDecoratorActionHelper actionHelper = new ApprovalDecoratorActionHelper(info);
            return actionHelper.executeOriginalRule("Delete", m_parentFieldName);
        }
    }
}
