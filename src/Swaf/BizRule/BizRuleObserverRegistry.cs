using System.Collections.Generic;
using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace Swaf.BizRule
{
	/// <summary>
	/// The asynchronous rule calls users started, by the id of what started them (a screen
	/// process's usage id), kept until they complete.
	/// </summary>
	public class BizRuleObserverRegistry
	{
		public static readonly BizRuleObserverRegistry Instance = new BizRuleObserverRegistry();

		protected Dictionary<Guid, UserAsyncRuleCall> m_calls = new Dictionary<Guid, UserAsyncRuleCall>();

		/// <summary>
		/// Runs ruleName(p) in the background for the current user; observer.observerMethod is
		/// called with the UserAsyncRuleCall when it completes.
		/// </summary>
		public UserAsyncRuleCall createAsyncRuleCall(Guid starterId, string ruleName, object observer, string observerMethod, object contextData, params object[] p)
		{
			Security.ISecurityPrincipal principal = Application.currentApp.securityMgr.currentPrincipal;
			IBizObj user = principal == null ? null : principal.additionalInfo as IBizObj;
			UserAsyncRuleCall call = new UserAsyncRuleCall(user == null ? null : user.get("id") as Guid,
				user == null ? null : user.get("companyId") as Guid, starterId, ruleName, contextData, p);
			// Removed from the registry before the observer hears of the end.
			call.addCompleteObserver(this, "callComplete");
			if (observer != null)
				call.addCompleteObserver(observer, observerMethod);
			lock (m_calls)
				m_calls[starterId] = call;
			call.execute();
			return call;
		}

		/// <summary>
		/// The running call started by starterId, or null.
		/// </summary>
		public UserAsyncRuleCall getAsyncRuleCallForUsageId(Guid starterId)
		{
			UserAsyncRuleCall call;
			lock (m_calls)
				m_calls.TryGetValue(starterId, out call);
			return call;
		}

		public void callComplete(UserAsyncRuleCall call)
		{
			lock (m_calls)
			{
				UserAsyncRuleCall cur;
				if (m_calls.TryGetValue(call.StarterId, out cur) && cur == call)
					m_calls.Remove(call.StarterId);
			}
		}
	}
}
