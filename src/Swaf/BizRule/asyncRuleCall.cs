/*
 * Starts a named rule asynchronously as soon as it is constructed, through the current
 * application's rule manager cast to IRuleExecutor. It names ruleCallCompleted as the completion
 * method, which passes this object to the optional handler.
 */
namespace Swaf.BizRule
{
    public class AsyncRuleCall
    {
        protected AsyncRuleCallComplete m_completeHandler = null;
        

        public object ContextData;
        public IRuleGroup RuleGroup;

        public AsyncRuleCall(string ruleName, AsyncRuleCallComplete callback, object contextData, params object[] p)
        {
            // The handler is attached before executeAsync runs, so a rule that finishes quickly
            // still finds it.
            if (callback != null)
                m_completeHandler += callback;

            ContextData = contextData;

            RuleGroup = ((IRuleExecutor)Application.currentApp.ruleMgr).executeAsync(ruleName, this, "ruleCallCompleted", p);
        }

        public AsyncRuleCall(string ruleName, object contextData, params object[] p)
        {
            ContextData = contextData;
            RuleGroup = ((IRuleExecutor)Application.currentApp.ruleMgr).executeAsync(ruleName, this, "ruleCallCompleted", p);
        }

        /// <summary>
        /// The results rc are not forwarded; handlers receive this call object and read ContextData
        /// or RuleGroup from it.
        /// </summary>
        public void ruleCallCompleted(IResults rc)
        {
            if (m_completeHandler != null)
                m_completeHandler(this);
        }

    }
}
