namespace Swaf.BizRule
{
    /// <summary>
    /// The top-level request that queued rules belong to.
    /// </summary>
    public interface IInitialRequest
    {
        ulong Id { get; }
        /// <summary>
        /// Upper and lower bounds on the worker threads serving this request.
        /// </summary>
        int MaxWorkers { get; set; }
        int MinWorkers { get; set; }
        /// <summary>
        /// Rules of this request that are still running.
        /// </summary>
        uint ActiveRuleCount { get; }
        IApplication App { get; }

        ///<summary>Gets the total number of rules that have been queued up.</summary>
        uint EnqueuedRuleCount { get; }
    }
}
