namespace Swaf.BizRule
{
    /// <summary>
    /// A numbered batch of rules that is tracked as one unit.
    /// </summary>
    public interface IRuleset
    {
        /// <summary>
        /// Identifies the ruleset.
        /// </summary>
        uint Id { get; }
        uint ActiveRuleCount { get; }
        /// <summary>
        /// Total rules in the set, compared with the completed count to track progress.
        /// </summary>
        uint TotalRulesInSet { get; }
        uint RulesCompletedCount { get; }

        ///<summary>blocks all rules from continuing only if they are paused</summary>
        void pauseExecution();

        ///<summary>will cause any paused rules to start processing again</summary>
        void continueExecution();

        ///<summary>cancels any rules that have not already processed</summary>
        void cancelExecution();

        ///<summary>returns only when all rules in the file call have a result</summary>
        void waitForCompletion();
    }
}
