/*
 * Adds and removes business rule definitions in the current application's rule manager, which must
 * be a BasicExecutor or the constructor throws InvalidCastException. The app and context arguments
 * go unused, and removing an unknown name does nothing.
 */
using System;
using Swaf.BizObj;
using Swaf.Data;
using Swaf.DataBroker;
using Swaf.DataHandler;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for ManagementRules.
	/// </summary>
	public class ManagementRules
	{
		private BasicExecutor m_rm;

		public ManagementRules() 
		{
			m_rm = (BasicExecutor) Application.currentApp.ruleMgr;
		}
		
		public void defineBusinessRule(IApplication app, IRuleContext context, string ruleName, IRuleInfo info) 
		{
			m_rm.addRuleDef(ruleName, info, m_rm.rules);
		}

		public void removeBusinessRule(IApplication app, IRuleContext context, string ruleName) 
		{
			if (m_rm.rules.Contains(ruleName)) 
			{
				m_rm.rules.Remove(ruleName);
			}
		}

	}

}
