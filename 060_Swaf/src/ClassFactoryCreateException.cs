/*
 * Reports a class factory failing to produce an object for a named entry, with a message that
 * tells a missing entry apart from a failed creation.
 */
using System;
using System.Runtime;
using Swaf.BizObj;
using Swaf;
using Swaf.Container;

namespace Swaf
{
	[Serializable]
	public class ClassFactoryCreateException : BaseException
	{
		/// <summary>
		/// Used when no entry exists, so no inner exception is attached.
		/// </summary>
		public ClassFactoryCreateException(string factoryName, string entryName) : base(String.Format("ClassFactory '{0}' is unable to find an entry named '{1}'", factoryName, entryName)) { }

		public ClassFactoryCreateException(string factoryName, string entryName, Exception e) : base(String.Format("ClassFactory '{0}' is unable to create object for entry named '{1}'", factoryName, entryName), e) { }

		/// <summary>
		/// The entry count is only formatted into the message; for example, 12 gives "Factory has
		/// 12 entries in it".
		/// </summary>
		public ClassFactoryCreateException(string factoryName, string entryName, Exception e, int numEntriesInFactory) : base(String.Format("ClassFactory '{0}' is unable to create object for entry named '{1}'. Factory has {2} entries in it", factoryName, entryName, numEntriesInFactory), e) { }
	
		public ClassFactoryCreateException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
