using System;
using Swaf.BizRule;

namespace Swaf.BizRule
{
    /// <summary>Rule Decorator is a specialized decorator 
    /// that is invoked pre and post rule execution.</summary>
    public interface IRuleDecorator : IDecorator
    {
        /// <summary>Use this method for pre rule execution logic.</summary>
        /// <param name="info">The current rule execution environent.</param>
        /// <returns>Continue with rule execution (false = skip rule execution).</returns>
        bool preRuleExecution( IRunningRule info );

        /// <summary>Use this method for post rule execution logic.</summary>
        /// <param name="info">The current rule execution environent.</param>
        /// <param name="ruleReturn">The value that will be/was returned by the rule.</param>
        /// <param name="ruleException">The exception that will be/was returned by the rule.</param>
        void postRuleExecution( IRunningRule info,
                                ref object ruleReturn,
                                ref Exception ruleException );
    }
}
