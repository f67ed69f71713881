/*
 * Declares synchronous rule calls that return IResults. Rules are named singly or in an array,
 * optionally with a given context, and can take a parameter collection with a multiCall flag or a
 * single call-info string. Remote runs go against a URL, and the remote array form takes a jagged
 * parameter array.
 */
using System.Collections;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for ISimpleRuleExecutor.
	/// </summary>
	public interface ISimpleRuleExecutor
	{
		IResults execute(string ruleName, params object [] callParams);
		IResults execute(IRuleContext context, string  ruleName, params object [] callParams);
		IResults execute(string [] ruleNames, object [] callParams);
		IResults execute(IRuleContext context, string [] ruleNames, object [] callParams);
		IResults execute(string ruleName, ICollection callParams, bool multiCall);
		IResults execute(string ruleCallInfo);
		IResults remoteExecute(string ruleName, string remoteUrl, params object [] callParams );
		IResults remoteExecute(string [] ruleNames, string remoteUrl, params object [][] callParams );
	}
}
