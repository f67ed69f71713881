/*
 * Approval decorator for detail rules that keeps the rule and approval configuration it was built
 * with. Its post-execution hook reads the inputs only when the rule returned a value without an
 * exception. It takes the application and company id only when the third input is a Guid.
 */
using System;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Guid = Swaf.BGuid.Guid;

namespace Approval.Decorators
{
    public class GetDetailsActionRuleManager : ApprovalBaseRuleDecorator
    {
        protected IBizObj m_ruleInfo;
        protected IBizObj m_approvalInfo;

        public GetDetailsActionRuleManager(IBizObj ruleInfo, IBizObj approvalInfo)
            : base(ruleInfo, approvalInfo)
        {
            m_ruleInfo = ruleInfo;
            m_approvalInfo = approvalInfo;
        }

        protected override void executePostRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {
            // Any exception here is swallowed, so the hook never changes the rule's return value
            // or exception.
            try
            {
                if (ruleReturn != null && ruleException == null)
                {
                    IApplication app = null;
                    Guid companyId = null;
                    object[] inputs = info.inputParams;
                    if (inputs != null && inputs.Length > 2)
                        if (inputs[2] is Guid)
                        {
                            app = inputs[0] as IApplication;
                            companyId = inputs[2] as Guid;
                        }
                }
            }
            catch (Exception)
            { }
        }
    }
}
