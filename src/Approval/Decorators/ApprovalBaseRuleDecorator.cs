/*
 * Base class for the approval rule decorators. Building one registers it as a decorator on a named
 * rule. The public pre- and post-execution entry points forward to virtual hooks that subclasses
 * override. By default the pre hook lets the rule run, the post hook does nothing, and
 * decorateInstance returns the instance unchanged.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using System.Web.Services.Protocols;
using Swaf.BGuid;

namespace Approval.Decorators
{
    public class ApprovalBaseRuleDecorator : IApprovalDecorator
    {
        protected IBizObj m_approval;

        protected IBizObj m_company;
        public IApplication App
        {
            get { return Application.currentApp; }
        }

        /// <summary>
        /// ruleInfo must carry a ruleName field. The decorator is added to that rule's Decorators
        /// under the concrete class name, e.g. "GetListActionRuleManager", so each subclass gets
        /// its own key.
        /// </summary>
        public ApprovalBaseRuleDecorator(IBizObj ruleInfo, IBizObj approvalInfo)
        {
            // m_approval stays null when approvalInfo is null, and subclass code checks for that
            // before reading it.
            if (approvalInfo != null)
                m_approval = approvalInfo;

            IRuleManagerEx ruleMgr = Application.globalApp.ruleMgr as IRuleManagerEx;
            ruleMgr.getRuleInfo(ruleInfo.get("ruleName").ToString()).Decorators.Add(this.GetType().Name, this);
        }

        protected virtual void executePostRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {
            
        }

        protected virtual bool executePreRuleExecution(IRunningRule info)
        {
            return true;
        }

        protected virtual string RuleName { get { return ""; } }

        protected bool EditMode
        {
            get
            {
                // False unless the session holds an ApprovalEditMode value, which must then be a
                // bool.
                if (Application.currentApp.sessionData["ApprovalEditMode"] != null)
                        return (bool)Application.currentApp.sessionData["ApprovalEditMode"];
                return false;
            }
        }

        #region IRuleDecorator Members
        public void postRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
        {  
            executePostRuleExecution(info, ref ruleReturn, ref ruleException);
        }

        /// <summary>
        /// A subclass vetoes the decorated rule by returning false from its hook, and that value is
        /// returned here.
        /// </summary>
        public bool preRuleExecution(IRunningRule info)
        {   
            return executePreRuleExecution(info);
        }

        public bool IsStandin
        {
            get { return true; }
        }

        public string Name
        {
            get { return RuleName; }
        }

        public string Value
        {
            get { return ""; }
        }

        public object decorateInstance(object theInst)
        {
            return theInst;
        }
        #endregion
    }
}
