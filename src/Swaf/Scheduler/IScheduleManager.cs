using System.Xml;
using Swaf.Call;

namespace Swaf.Scheduler
{
	/// <summary>
	/// Keeps and runs a list of scheduled tasks.
	/// </summary>
	public interface IScheduleManager
	{

		/// <summary>
		/// Create a scheduled task and adds it to the current list of
		/// schedules tasks.
		/// 
		/// </summary>
		/// <param name="taskId">an id for the task to be used for later reference</param>
		/// <param name="configInfo">xml element that defines the task configuration</param>
		void createScheduledTask(string taskId, XmlElement configInfo);
		/// <summary>
		/// The call runs when the task fires.
		/// </summary>
		void createScheduledTask(string taskId, string taskInfo, ICall call);


		/// <summary>
		/// This method takes an IScheduledTask object and adds it to the
		/// current list of scheduled tasks.
		/// </summary>
		/// <param name="task">an IScheduledTask object</param>
		void scheduleTask(IScheduledTask task);

		/// <summary>
		/// Removes the scheduled task with the given "task id" from the list
		/// of current task schedules
		/// </summary>
		/// <param name="taskId">the task id of the task to be removed</param>
		void removeTask(string taskId);

		/// <summary>
		/// The scheduled task with the given task id, or null.
		/// </summary>
		IScheduledTask getTask(string taskId);

		/// <summary>
		/// This method clears all the currently registered tasks in
		/// this schedule manager.
		/// </summary>
		void clearAllTasks();

		/// <summary>
		/// Stops the schedule manager - this will effectively kill
		/// the schedule manager.
		/// </summary>
		void stop();

		/// <summary>
		/// Gets or sets the sleep time for the daemon thread
		/// </summary>
		int timerInterval{get;set;}
	}
}
