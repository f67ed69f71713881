namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRulemanager.
	/// </summary>
	public interface IRuleManager : IRuleExecutor
	{
		/// <summary>
		/// Monitors receive enqueue, start, complete and failure events.
		/// </summary>
		void addMonitor(IRuleMonitor monitor);
		void removeMonitor(IRuleMonitor monitor);
		void stop(IApplication app);
		/// <summary>
		/// Changing this resizes the worker pool.
		/// </summary>
		uint WorkerCount{get;set;} //How many rule executors do we have running
	}
}
