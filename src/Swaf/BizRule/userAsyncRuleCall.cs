/*
 * Describes an asynchronous rule run made on behalf of a user, company and starter, and tells
 * observers when it ends. The constructor only records the rule name, parameters and context.
 * execute marks the status running and submits the rule to the current application's rule manager,
 * naming ruleComplete as the completion method. ruleComplete marks the status completed and calls
 * each complete observer with this object. Observers are held through WeakCallback, so registering
 * does not keep them alive.
 */
using Swaf.BGuid;
using System;

namespace Swaf.BizRule
{
    public class UserAsyncRuleCall
    {
        protected string m_ruleName;
        protected Swaf.BGuid.Guid m_id = new Swaf.BGuid.Guid();
        protected Swaf.BGuid.Guid m_userId = null;
        protected Swaf.BGuid.Guid m_companyId = null;
        protected Swaf.BGuid.Guid m_starterId = null;
        /// <summary>
        /// Each entry names a method on a weakly held instance; entries whose instance has been
        /// collected are skipped when called.
        /// </summary>
        protected System.Collections.Generic.List<WeakCallback> m_completeObservers = new System.Collections.Generic.List<WeakCallback>();
        protected System.Collections.Generic.List<WeakCallback> m_statusUpdateObservers = new System.Collections.Generic.List<WeakCallback>();

        protected object[] m_params = null;
        protected object m_contextData = null;
        protected IRuleGroup m_ruleGroup = null;
        protected AsyncBizRuleStatus m_status = new AsyncBizRuleStatus();

        public UserAsyncRuleCall(Swaf.BGuid.Guid userId, Swaf.BGuid.Guid companyId, Swaf.BGuid.Guid starterId, string ruleName, object contextData, params object[] p)
        {
            m_id = new Swaf.BGuid.Guid();
            m_userId = userId;
            m_companyId = companyId;
            m_starterId = starterId;

            m_ruleName = ruleName;
            m_params = p;
            m_contextData = contextData;


            
        }

        public Swaf.BGuid.Guid Id
        {
            get { return m_id; }
        }
        public Swaf.BGuid.Guid UserId
        {
            get { return m_userId; }
        }
        public Swaf.BGuid.Guid CompanyId
        {
            get { return m_companyId; }
        }
        public Swaf.BGuid.Guid StarterId
        {
            get { return m_starterId; }
        }

        public IRuleGroup RuleGroup
        {
            get { return m_ruleGroup; }
        }
        public object ContextData
        {
            get { return m_contextData; }
        }

        public AsyncBizRuleStatus RunningStatus
        {
            get { return m_status; }
        }

        public string RuleName
        {
            get { return m_ruleName; }
        }

        /// <summary>
        /// Register before execute. ruleComplete walks the list once, at completion, so an observer
        /// added afterwards is not called for this run. The named method is called with this
        /// UserAsyncRuleCall as its only argument.
        /// </summary>
        public void addCompleteObserver(object inst, string meth)
        {
            m_completeObservers.Add(new WeakCallback(inst, meth));
        }

        public void addStatusUpdateObserver(object inst, string meth)
        {
            m_statusUpdateObservers.Add(new WeakCallback(inst, meth));
        }

        public void execute()
        {
            // The state is set before submitting, so it cannot still read notStarted while the
            // rule may already be running.
            m_status.RunningState = AsyncBizRuleStatus.State.running;
            m_ruleGroup = ((IRuleExecutor)Application.currentApp.ruleMgr).executeAsync(m_ruleName, this, "ruleComplete", m_params);
        }

        public void ruleComplete(IResults rc)
        {
            m_status.RunningState = AsyncBizRuleStatus.State.completed;
            foreach (WeakCallback wcb in m_completeObservers)
                wcb.doCallback(this);
        }

       
        

    }

}
