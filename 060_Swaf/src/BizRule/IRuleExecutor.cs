/*
 * Adds asynchronous forms to the synchronous executor. Each takes a callback object and method
 * name and returns an IRuleGroup, or an array of them for the array overload.
 */
namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleExecutor.
	/// </summary>
	public interface IRuleExecutor : ISimpleRuleExecutor
	{
		IRuleGroup executeAsync(string ruleName, object callback, string callbackMethod, object callParams);
		IRuleGroup remoteExecuteAsync(string ruleName, string remoteUrl, object callback, string callbackMethod, params object [] callParams);

		IRuleGroup executeAsync(IRuleContext context, string  ruleName, object callback, string callbackMethod, object callParams);
		IRuleGroup executeAsync(string ruleCallInfo, object callback, string callbackMethod);

		IRuleGroup [] executeAsync(string [] ruleName, object [] callParams, object callback, string callbackMethod);
	}
}
