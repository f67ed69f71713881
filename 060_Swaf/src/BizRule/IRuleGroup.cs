namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleGroup.
	/// </summary>
	public interface IRuleGroup : IRuleExecutor, IResults
	{
		/// <summary>
		/// Collects rules started together so they can be paused, cancelled or waited on as one
		/// unit, and exposes their results.
		/// </summary>
		IInitialRequest MainRequest {get;}
		int TotalRules {get;}
		int RulesCompletedCount {get;}


		/// <summary>
		/// Create a subgroup whose result available but only the orignial group
		/// will be wait for
		/// </summary>
		/// <returns></returns>
		IRuleGroup createChildGroup(bool maintainResults);

		void pauseExecution();
		void continueExecution();
		void cancelExecution();
		/// <summary>
		/// deepWait also waits for child groups.
		/// </summary>
		void waitForCompletion(bool deepWait);
	}
}
