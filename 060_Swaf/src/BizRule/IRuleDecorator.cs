/*
 * Hooks around a rule run; the post hook receives the return value and exception by ref and may
 * change either.
 */
using System;

namespace Swaf.BizRule
{
	using Decoration;

	/// <summary>
	/// Summary description for IRuleDecorator.
	/// </summary>
	public interface IRuleDecorator : IDecorator
	{
		bool preRuleExecution( IRunningRule info );
		void postRuleExecution( IRunningRule info, ref Object ruleReturn , ref Exception ruleException );
	}
}
