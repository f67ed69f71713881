namespace Swaf.Scheduler
{
	/// <summary>
	/// A task that fires when ready and may repeat.
	/// </summary>
	public interface IScheduledTask
	{

		/// <summary>
		/// Returns whether or not a task is self scheduling
		/// </summary>
		bool IsSelfScheduling{get;}

		/// <summary>
		/// Gets the id  of a scheduled task object.
		/// </summary>
		string Id{get;}

		/// <summary>
		/// Returns whether or not a task is repeatable
		/// </summary>
		bool IsRepeatable{get;}

		/// <summary>
		/// Returns whether the task is ready to fire
		/// </summary>
		bool IsReady{get;}

		/// <summary>
		/// Fires the scheduled task now
		/// </summary>
		void fireNow();

		/// <summary>
		/// Causes the scheduled task to move to its next scheduled
		/// time.
		/// </summary>
		void moveToNextRepeatTime();

	}
}
