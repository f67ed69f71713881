namespace Swaf.BizRule
{
    /// <summary>
    /// A set of queued rules that can be paused, cancelled and waited on, and whose results can be
    /// read.
    /// </summary>
    public interface IRuleGroup : IRuleExecutor, ISimpleRuleExecutor, IResults
    {
        /// <summary>
        /// The top-level request this group belongs to.
        /// </summary>
        IInitialRequest MainRequest { get; }

        ///<summary>Gets the total number of rules in the notification group.</summary>
        int TotalRules { get; }

        ///<summary>Gets a count of how many rules have been processed and have results.</summary>
        int RulesCompletedCount { get; }

        /// <summary>
        /// The flag chooses whether the child group keeps its own results.
        /// </summary>
        IRuleGroup createChildGroup(bool maintainResults);

        ///<summary>Blocks all rules from processing until untill continueExecution is called.</summary>
        void pauseExecution();

        ///<summary>Will cause any paused rules to start processing again.</summary>
        void continueExecution();

        ///<summary>Cancels all rules that have not already processed.</summary>
        void cancelExecution();

        ///<summary>Blocks until all rules have a result.</summary>
        void waitForCompletion( bool deepWait );
    }
}
