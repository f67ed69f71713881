/*
 * Observer callbacks for each stage of a rule: enqueued, started, completed or failed. Each is
 * stamped with a DateTime and a call id, and failure also passes the exception.
 */
using System;
using Decoration;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleMonitor.
	/// </summary>
	public interface IRuleMonitor
	{
		void ruleEnqueued(DateTime enqueueTime, int callId, bool isNewRuleset, string ruleName, object callParams);
		void ruleStarted(DateTime startTime, int callId, string ruleName, object callParams);
		void ruleCompleted(DateTime completeTime, int callId, string ruleName);
		void ruleFailed(DateTime failTime, int callId, string ruleName, Exception errInfo);
	}
}
