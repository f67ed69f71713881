namespace Swaf.BizRule.ThreadedQueue
{
    /// <summary>
    /// Internal bookkeeping for a rule group's completion counts.
    /// </summary>
    public interface IRuleGroupControl
    {
        ///<summary>Enlists a group in the count of Not Done rules.</summary>
        void calcWaitGroup(IRuleGroup child);

        ///<summary>Notification that a rule has finished processing.</summary>
        void ruleCompleted();

        ///<summary>Retrieves the current group.</summary>
        IRuleGroup Group { get; }

        ///<summary>Gets a count of rules, in this instance containing all rules that have not completed.  If deep 
        /// = true then include child group counts.</summary>
        int getNotDoneRuleCount(bool deep);

        ///<summary>Notification that a rule has been added to the group.</summary>
        void ruleAdded();

        ///<summary>Creates or returns a singleton for anonymous groups.   Should be expanded to return specific group types.</summary>
        IRuleGroup AnonymousGroup();
    }
}
