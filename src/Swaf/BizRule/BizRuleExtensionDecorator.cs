/*
 * Holds the names of rules to run before and after a decorated rule and runs them from the pre-
 * and post-execution hooks. Both hooks take the rule context from index 1 of the running rule's
 * input parameter array.
 */
using System;
using System.Collections;
using System.CodeDom;
using System.Security.Principal;

namespace Swaf.BizRule
{
	public class BizRuleExtensionDecorator : GenericDecorator, IRuleDecorator
	{
		/// <summary>
		/// Indexed by the integer value of RuleExtensionType; each list is created on the first
		/// addRuleExtension for that type, so null means none registered. Duplicate names are kept
		/// and run once per entry.
		/// </summary>
		protected IList[] m_ruleExtensions = new IList[2];

		public BizRuleExtensionDecorator(string name, string val, object extraInfo) : 
			base(name, val, extraInfo)
		{ }

		public void addRuleExtension(RuleExtensionType type, string extensionRuleName)
		{
			if (m_ruleExtensions[(int)type] == null) 
			{
				m_ruleExtensions[(int)type] = new ArrayList();
			}
			m_ruleExtensions[(int)type].Add(extensionRuleName);
		}


		#region regionIRuleDecorator  Members

		public void postRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
		{
			// Post rules run only when the decorated rule succeeded; each one receives the current
			// return value and the original inputs, and its results replace both the return and
			// the exception, so the next post rule sees the previous one's output and the loop
			// goes on even after one sets an exception.
			if (m_ruleExtensions[(int)RuleExtensionType.Post] != null && ruleException == null) 
			{
				foreach (string ruleNm in m_ruleExtensions[(int)RuleExtensionType.Post]) 
				{
					// execute post extension rule, passing in the return value and original rule context as the parms
					IResults r = Application.currentApp.ruleMgr.execute(
						(IRuleContext)((object[])info.inputParams)[1], 
						ruleNm, 
						new Object[] {ruleReturn, info.inputParams}
					);
					ruleReturn = r.CallResults;
					ruleException = r.ExceptionInfo;
				}
			}
		}

		public bool preRuleExecution(IRunningRule info)
		{
			IResults result = null;
			if (m_ruleExtensions[(int)RuleExtensionType.Pre] != null) 
			{
				foreach (string ruleNm in m_ruleExtensions[(int)RuleExtensionType.Pre]) 
				{
					result = Application.currentApp.ruleMgr.execute(
						(IRuleContext)((object[])info.inputParams)[1], 
						ruleNm, 
						((object[])info.inputParams)
						);
				}
			}
			// Every pre rule runs with the original inputs, but only the last one's exception
			// decides the result; with no pre rules this returns true.
			return (result == null || (result != null && result.ExceptionInfo == null));
		}


		
		#endregion

		public override bool IsStandin
		{
			get
			{
				return true;
			}
		}
	}
}
