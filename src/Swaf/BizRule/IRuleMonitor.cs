/*
 * Callbacks for the four stages of a rule call, each given a time, call id and rule name. Only
 * enqueue also reports whether a new ruleset began and the parameters, and only failure carries
 * the exception.
 */
using System;

namespace Swaf.BizRule
{
    public interface IRuleMonitor
    {
        void ruleEnqueued( DateTime enqueueTime, int callId, bool isNewRuleset, string ruleName, object callParams );
        void ruleStarted( DateTime startTime, int callId, string ruleName, object callParams );
        void ruleCompleted( DateTime completeTime, int callId, string ruleName );
        void ruleFailed( DateTime failTime, int callId, string ruleName, Exception errInfo );
    }
}
