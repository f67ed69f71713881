using System;
using Swaf.Container;

namespace Swaf.BizRule
{
	/// <summary>
	/// These rules are built into every Swaf app to make it easier to manage bizrules
	/// You just need to call the corresponding methods in derived classes to 
	/// make these rules availible to your app.
	/// </summary>
	public class ManagementRules
	{
		private BasicExecutor m_rm;

		public ManagementRules()
		{
			// Taken from the current application when the object is built, and the cast throws if
			// its rule manager is not a BasicExecutor.
			m_rm = (BasicExecutor)Application.currentApp.ruleMgr;
		}

		public void defineBusinessRule( IApplication app, IRuleContext context, string ruleName, IRuleInfo info)
		{
			// The rule is added straight into the live rule table, so it can be called at once.
			m_rm.addRuleDef(ruleName, info, m_rm.rules);
		}

		public void removeBusinessRule( IApplication app, IRuleContext context, string ruleName)
		{
			// The Contains check leaves removing an unknown name as a silent no-op.
			if (m_rm.rules.Contains(ruleName))
				m_rm.rules.Remove(ruleName);
		}
	}

}
