/*
 * Exception for workflow failures. It carries a message and an optional cause to BaseException,
 * and can be rebuilt from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Workflow
{
	/// <summary>
	/// General exception for Workflow
	/// </summary>
	public class WorkflowException : BaseException
	{

		public WorkflowException(string msg) : base(msg) {}
		public WorkflowException(string msg, Exception cause) : base(msg, cause) {}
		public WorkflowException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
