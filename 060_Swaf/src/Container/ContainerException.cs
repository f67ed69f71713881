using System;
using System.Runtime;

namespace Swaf.Container
{
	/// <summary>
	/// Used to notify when some problem has occurred with a container
	/// </summary>
	[Serializable]
	public class ContainerException : BaseException
	{
		/// <summary>
		/// Container failures are traced and logged at construction through BaseException.
		/// </summary>
		public ContainerException() : base() { }

		public ContainerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// The message is the only detail carried; there are no extra container fields.
		/// </summary>
		public ContainerException(string msg) : base(msg) { }

		public ContainerException(string msg, System.Exception innerException) : base(msg, innerException) { }
	}
}
