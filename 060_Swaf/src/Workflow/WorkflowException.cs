/*
 * Workflow failure exception with only message, message-with-cause and serialization constructors,
 * all forwarding to BaseException.
 */
namespace Swaf.Workflow
{
	using System;

	public class WorkflowException : BaseException
	{
		public WorkflowException(string msg) : base(msg)
		{
		}

		public WorkflowException(string msg, Exception cause) : base(msg, cause)
		{
		}

		public WorkflowException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
