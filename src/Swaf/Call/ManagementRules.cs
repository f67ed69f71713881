/*
 * Lets callers list, add and remove the worker calls of a composite rule, finding the rule by name
 * through the application's rule manager. Listing returns null when the rule's call is not a
 * composite, while adding and removing throw a BaseException saying the rule is not defined.
 */
using System;

namespace Swaf.Call
{	
	/// <summary>
	/// Implements "management" rules, so we dont have the "management" code all over the place
	/// </summary>
	public class ManagementRules
	{
        #region Global Ruleset Management Functions

		public Swaf.BizObj.IBizObjList getRuleWorkerList(Swaf.IApplication app, Swaf.BizRule.IRuleContext context, string ruleName)
		{
			BaseCompositeCall call = getCompositeRuleInfo(ruleName);
			if (call != null)
				return call.getWorkerList();
			return null;
		}

		public void addCall(Swaf.IApplication app, Swaf.BizRule.IRuleContext context, string ruleName, ICall newCall)
		{
			BaseCompositeCall call = getCompositeRuleInfo(ruleName);
			if (call != null)
			{
				call.addCall(newCall);
				return;
			}
			throw new Swaf.BaseException(
				string.Format("Rule {0} is not defined", ruleName));
		}

		public void addRemoteRuleCall(Swaf.IApplication app, Swaf.BizRule.IRuleContext context, string ruleName, Swaf.BizObj.IBizObj ruleDef)
		{
			BaseCompositeCall call = getCompositeRuleInfo(ruleName);
			if (call != null)
			{
				// The business object describes the remote worker; it becomes a
				// RemotingRuleMgrCall that addCall adds with the default failure limits.
				ICall newCall = new Call.RemotingRuleMgrCall(ruleDef);
				call.addCall(newCall);
				return;
			}
			throw new Swaf.BaseException(
				string.Format("Rule {0} is not defined", ruleName));
		}

		public void removeCall(Swaf.IApplication app, Swaf.BizRule.IRuleContext context, string ruleName, Swaf.BGuid.Guid id)
		{
			BaseCompositeCall call = getCompositeRuleInfo(ruleName);
			if (call != null)
			{
				call.removeCall(id);
				return;
			}
			throw new Swaf.BaseException(
				string.Format("Rule {0} is not defined", ruleName));
		}

		#endregion

		#region private helper functions
		/// <summary>
		/// Only a CallInfo that is a BaseCompositeCall is returned; any other call type gives null,
		/// which the callers treat the same as an undefined rule.
		/// </summary>
		private BaseCompositeCall getCompositeRuleInfo(string ruleName)
		{
			Swaf.BizRule.BasicRuleInfo info = (Swaf.BizRule.BasicRuleInfo)((Swaf.BizRule.IRuleManagerEx)Swaf.Application.currentApp.ruleMgr).getRuleInfo(ruleName);
			if (info.CallInfo is BaseCompositeCall)
				return (BaseCompositeCall)info.CallInfo;
			return null;
		}

		#endregion
	}
}
