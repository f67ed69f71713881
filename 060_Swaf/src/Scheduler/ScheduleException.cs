using System;
using System.Runtime;
using Swaf;
using Swaf.Container;

namespace Swaf.Scheduler
{
	/// <summary>
	/// A Base Class for all Scheduler Exceptions
	/// </summary>
	public class ScheduleException : BaseException
	{
		/// <summary>
		/// Base of the scheduler exceptions below; catching it catches all of them.
		/// </summary>
		public ScheduleException() : base() {}

		public ScheduleException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// The message is the only detail this exception carries.
		/// </summary>
		public ScheduleException(string msg) : base(msg) {}

		public ScheduleException(string msg, System.Exception innerException) : base(msg, innerException) {}

	}

	/// <summary>A Class representing the situation when an attempt is made to add a new Task with a Name that already exists.</summary>
	public class TaskAlreadyExistsException : ScheduleException
	{
		/// <summary>
		/// Caught also by ScheduleException handlers.
		/// </summary>
		public TaskAlreadyExistsException() : base() {}

		public TaskAlreadyExistsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Thrown when a Task name is added a second time.
		/// </summary>
		public TaskAlreadyExistsException(string msg) : base(msg) {}

		public TaskAlreadyExistsException(string msg, System.Exception innerException) : base(msg, innerException) {}

	}

	/// <summary>A Class representing the situation when a Task with a given Name is not found in the ConfigManager.</summary>
	public class TaskNotFoundException : ScheduleException
	{
		/// <summary>
		/// Caught also by ScheduleException handlers.
		/// </summary>
		public TaskNotFoundException() : base() {}

		public TaskNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Thrown when no Task has the given name.
		/// </summary>
		public TaskNotFoundException(string msg) : base(msg) {}

		public TaskNotFoundException(string msg, System.Exception innerException) : base(msg, innerException) {}

	}
}
