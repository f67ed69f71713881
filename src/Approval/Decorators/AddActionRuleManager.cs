/*
 * Approval decorator for add rules. Before the decorated rule runs, it asks
 * ApprovalDecoratorActionHelper, with action type "Add", whether the rule may proceed. It does
 * nothing after the rule runs.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;

namespace Approval.Decorators
{
    public class AddActionRuleManager : ApprovalBaseRuleDecorator
    {
        protected string m_parentFieldName;

        public AddActionRuleManager(IBizObj ruleInfo, IBizObj approvalInfo)
            : base(ruleInfo, approvalInfo)
        {
            // When approvalInfo has no parentFieldId, this stays null, and the helper then returns
            // true without any approval checks.
            if (approvalInfo != null)
                if (approvalInfo.containsField("parentFieldId"))
                    m_parentFieldName = approvalInfo.get("parentFieldId").ToString();
        }

        /// <summary>
        /// The empty override leaves the rule's return value and exception as the rule produced
        /// them.
        /// </summary>
        protected override void executePostRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {
        }

        protected override bool executePreRuleExecution(IRunningRule info)
        {
            ApprovalDecoratorActionHelper actionHelper = new ApprovalDecoratorActionHelper(info);
            return actionHelper.executeOriginalRule("Add", m_parentFieldName);
        }
    }
}
