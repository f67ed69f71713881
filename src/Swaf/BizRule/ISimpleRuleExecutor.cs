using System.Collections.Generic;

using Swaf.Security;

namespace Swaf.BizRule
{
    /// <summary>
    /// Runs rules synchronously and returns their results.
    /// </summary>
    public interface ISimpleRuleExecutor
    {
        //by name
        IResults execute(string ruleName, params object[] callParams);
        /// <summary>
        /// A lighter-weight variant of execute by name.
        /// </summary>
        IResults simpleExecute(string ruleName, params object[] callParams);
        IResults execute(IRuleContext context, string ruleName, params object[] callParams);
        /// <summary>
        /// Each rule gets its own environment.
        /// </summary>
        IResults execute(string[] ruleNames, object[] callParams);  //each rule gets its own environment
        IResults execute(IRuleContext context, string[] ruleNames, object[] callParams);  //each rule gets its own environment
        /// <summary>
        /// When multiCall is true the collection is treated as several call sets.
        /// </summary>
        IResults execute(string ruleName, System.Collections.ICollection callParams, bool multiCall);

        //by syntax
        IResults execute(string ruleCallInfo);

        //remote rule call
        IResults remoteExecute(string ruleName, string remoteUrl, params object[] callParams);
        /// <summary>
        /// Each inner array holds the parameters for the rule at the same position in ruleNames.
        /// </summary>
        IResults remoteExecute(string[] ruleNames, string remoteUrl, params object[][] callParams);
    }
}
