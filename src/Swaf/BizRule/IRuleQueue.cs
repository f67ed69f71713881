using Swaf.Call;

namespace Swaf.BizRule
{
    /// <summary>
    /// Holds queued rules waiting for worker threads.
    /// </summary>
    public interface IRuleQueue
    {
        ///<summary>Queues the rule for processing.  If group is null, a new group will be created and returned.</summary>
        IRuleGroup enqueue( IRuleInfo ruleInfo, ICallResults callInfo, IRuleContext context, IRuleGroup group, object ruleParams,
                            ref bool executeNowIfWorker );

        ///<summary>Queues the rule for processing.  If group is null, a new group will be created and returned.</summary>
        IRuleGroup enqueue( IRuleInfo ruleInfo, ICallResults callInfo, IRuleContext context, IRuleGroup group, ICall callback, 
                            object ruleParams );

        /// <summary>
        /// Stops the queue's processing.
        /// </summary>
        void stop();

        /// <summary>
        /// Number of rules waiting in the queue.
        /// </summary>
        uint ElementsInQueue { get; }

        /// <summary>
        /// The monitor that receives this queue's rule events.
        /// </summary>
        IRuleMonitor Monitor { get; set; }

        /// <summary>
        /// Number of worker threads serving the queue.
        /// </summary>
        uint WorkerCount { get; set; }

        /// <summary>
        /// The rule running on the calling thread, if any.
        /// </summary>
        IRunningRule CurrentThreadRunningRule { get; }
    }
}
