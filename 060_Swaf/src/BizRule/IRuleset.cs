/*
 * Counts and run control for a set of rules: pause, continue, cancel and wait for completion.
 */
namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleset.
	/// </summary>
	public interface IRuleset
	{
		uint Id { get; }
		uint ActiveRuleCount {get;}
		uint TotalRulesInSet {get;}
		uint RulesCompletedCount{get;}
		void pauseExecution();
		void continueExecution();
		void cancelExecution();
		void waitForCompletion();
	}
}
