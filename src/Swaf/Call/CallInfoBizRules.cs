/*
 * Rule method that returns the worker list of a named rule whose call is a round-robin call, or
 * null for any other kind of call.
 */
using Swaf;
using Swaf.Call;
using Swaf.Config;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BizRule.ThreadedQueue;

namespace Swaf.Call {
    public class CallInfoBizRules {
        public IBizObjList getRuleChildCalls(IApplication app, IRuleContext context, string ruleName) {
            // The rule is looked up through the current application's rule manager, not through
            // the app argument.
            BasicRuleInfo ruleInfo = (BasicRuleInfo)((IRuleManagerEx)Application.currentApp.ruleMgr).getRuleInfo(ruleName);
            if (ruleInfo.CallInfo is RoundRobinCall) {
                RoundRobinCall call = (RoundRobinCall)ruleInfo.CallInfo;
                return call.getWorkerList();
            }
            return null;
        }
    } // class
} // namespace
