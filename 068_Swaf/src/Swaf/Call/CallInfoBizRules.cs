using Swaf;
using Swaf.BizObj;
using Swaf.BizObj.xml;
using Swaf.BizRule;
using Swaf.Call;


namespace Swaf.Call
{
	/// <summary>
	/// CallBizRules are the standard BizRules that are part of the Framework and related to call information.
	/// These include things like looking up a particular call name in the configuration file and returning information about what machines, etc are in the roundrobin.
	/// </summary>
	public class CallInfoBizRules
      {
            public IBizObjList getRuleChildCalls(IApplication app, IRuleContext context, string ruleName)
            {
                  // Returns the worker list only for round-robin rules; other rules give null, and
                  // an unknown name throws.
                  BizRule.BasicRuleInfo ruleInfo = (Swaf.BizRule.BasicRuleInfo)((Swaf.BizRule.IRuleManagerEx)Application.currentApp.ruleMgr).getRuleInfo(ruleName);
                  if (ruleInfo.CallInfo is Call.RoundRobinCall)
                  {
                        Call.RoundRobinCall rrCall = (Call.RoundRobinCall)ruleInfo.CallInfo;
                        return rrCall.getWorkerList();
                  }

                  return null;
            }
      }
}
