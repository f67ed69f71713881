using Swaf.Security;

namespace Swaf.BizRule
{
    public interface IRuleExecutor : ISimpleRuleExecutor
    {
        //by name
        IRuleGroup executeAsync(string ruleName, object callback, string callbackMethod, object callParams);
        /// <summary>The input values are passed as one object array.</summary>
        IRuleGroup executeAsync(string ruleName, object callback, string callbackMethod, params object[] callParams);
        /// <summary>
        /// Runs the rule at the given remote address and reports through the named callback method.
        /// </summary>
        IRuleGroup remoteExecuteAsync(string ruleName, string remoteUrl, object callback, string callbackMethod, params object[] callParams);
        /// <summary>
        /// Runs the rule inside the given context so that it shares that context's variables and
        /// transaction.
        /// </summary>
        IRuleGroup executeAsync(IRuleContext context, string ruleName, object callback, string callbackMethod, object callParams);
        /// <summary>The input values are passed as one object array.</summary>
        IRuleGroup executeAsync(IRuleContext context, string ruleName, object callback, string callbackMethod, params object[] callParams);

        //by synatx
        IRuleGroup executeAsync(string ruleCallInfo, object callback, string callbackMethod);

        //multiple rule names
        IRuleGroup[] executeAsync(string[] ruleName, object[]callParams, object callback, string callbackMethod);
    }
}
