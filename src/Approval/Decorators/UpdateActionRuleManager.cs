/*
 * Approval decorator for update rules. Before the rule runs, it asks
 * ApprovalDecoratorActionHelper, with action type "Update", whether to proceed. After a failed
 * run, it asks the approval rules to roll back.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;

namespace Approval.Decorators
{
    public class UpdateActionRuleManager : ApprovalBaseRuleDecorator
    {
        protected string m_parentFieldName;
        
        public UpdateActionRuleManager(IBizObj ruleInfo, IBizObj approvalInfo)
            : base(ruleInfo, approvalInfo)
        {      
            // m_parentFieldName stays null when approvalInfo is null, and the helper then lets the
            // rule run without approval checks.
            if (approvalInfo != null)
                m_parentFieldName = approvalInfo.get("parentFieldId").ToString();
        }

        protected override bool executePreRuleExecution(IRunningRule info)
        {
            ApprovalDecoratorActionHelper actionHelper = new ApprovalDecoratorActionHelper(info);
            return actionHelper.executeOriginalRule("Update", m_parentFieldName);
        }

        //rollback information
        protected override void executePostRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {
            // Runs only when the update failed. ruleException is left untouched, so the original
            // failure still reaches the caller whatever the rollback does.
            if (ruleException != null)
            {
                object[] inputs = info.inputParams;
                if (inputs != null && inputs.Length > 2)
                {
                    IApplication app = inputs[0] as IApplication;
                    IRuleContext ruleContext = inputs[1] as IRuleContext;
                    IBizObj bizObj = inputs[2] as IBizObj;

                    ruleContext.put("PostRuleExecutionRollBackCall", 1);
                    IResults results = app.ruleMgr.execute(
                                            ruleContext, "executeApprovalAction", bizObj, ApprovalActionState.Rollback);

                    //there is no need to verify the execution result.
                }
            }
        }
    }
}
