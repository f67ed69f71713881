using Swaf.Call;
using Swaf.Security;

namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleQueue.
	/// </summary>
	public interface IRuleQueue
	{
		/// <summary>
		/// executeNowIfWorker is by ref because a worker thread may run the rule directly; the
		/// value tells the caller what happened.
		/// </summary>
		IRuleGroup enqueue(IRuleInfo ruleInfo, ICallResults callInfo, IRuleContext context, IRuleGroup group,
							object ruleParams, ref bool executeNowIfWorker);

		/// <summary>
		/// The callback is invoked when the rule completes.
		/// </summary>
		IRuleGroup enqueue(IRuleInfo ruleInfo, ICallResults callInfo, IRuleContext context, IRuleGroup group,
							ICall callback, object ruleParams);

		void stop();
		uint ElementsInQueue{get;}
		IRuleMonitor Monitor {get;set;}
		uint WorkerCount{get;set;} //How many rule executors do we have running
		/// <summary>
		/// Same meaning as IRuleManagerEx.CurrentThreadRunningRule.
		/// </summary>
		IRunningRule CurrentThreadRunningRule{get;}
	}
}
