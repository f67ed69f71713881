/*
 * Gives code in another application domain access to the rule manager: as a MarshalByRefObject it
 * is used through a proxy, so calls run in the domain that created it. The constructor captures
 * the current application and its rule manager once, and each method passes its arguments
 * unchanged to that manager cast to ISimpleRuleExecutor, returning its results.
 */
using System;
using System.Collections;

namespace Swaf.BizRule
{
	/// <summary> Used for traveling between domains so calls to the rules manager with 
	/// different domains in use don't cause an exception.
	/// </summary>
	public class RuleManagerService : MarshalByRefObject, ISimpleRuleExecutor
	{
		IApplication	m_app;
		IRuleManager	m_ruleMgr;
		
		public RuleManagerService()
		{
			// Bound to whichever application is current at construction; later changes to
			// Application.currentApp do not reach this instance.
			m_app = Application.currentApp;
			m_ruleMgr = m_app.ruleMgr;
		}
		
		public Swaf.IResults execute(string ruleInfo)
		{
			// The cast happens on every call and throws InvalidCastException if the rule manager
			// does not implement ISimpleRuleExecutor.
			return ((ISimpleRuleExecutor)m_ruleMgr).execute(ruleInfo);
		}

		public Swaf.IResults execute(string ruleName, ICollection callParams, bool multiCall)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).execute(ruleName, callParams, multiCall);
		}

		public Swaf.IResults execute(IRuleContext context, string[] ruleNames, object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).execute(context, ruleNames, callParams);
		}

		public Swaf.IResults execute(string[] ruleNames, object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).execute(ruleNames, callParams);
		}

		public Swaf.IResults execute(IRuleContext context, string ruleName, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).execute(context, ruleName, callParams);
		}

		public Swaf.IResults execute(string ruleName, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).execute(ruleName, callParams);
		}

		public Swaf.IResults simpleExecute(string ruleName, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).simpleExecute(ruleName, callParams);
		}

		public Swaf.IResults remoteExecute(string ruleName, string remoteUrl, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).remoteExecute(ruleName, remoteUrl, callParams);
		}

		public Swaf.IResults remoteExecute(string[] ruleNames, string remoteUrl, params object[][] callParams)
		{
			return ((ISimpleRuleExecutor)m_ruleMgr).remoteExecute(ruleNames, remoteUrl, callParams);
		}
		
	}

}
