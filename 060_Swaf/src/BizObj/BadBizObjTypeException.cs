using System;
using System.Runtime;
using Swaf;
using Swaf.Container;

namespace Swaf.BizObj
{

	/// <summary>
	/// Thrown when invalid BizObj types are passed to BizObj Manager
	/// </summary>
	[Serializable]
	public class BadBizObjTypeException : BaseException
	{

		/// <summary>
		/// The message is built from the type name alone, e.g. "Order: no such BusinessObject
		/// type".
		/// </summary>
		public BadBizObjTypeException(string bizObjType) : base(bizObjType + ": no such BusinessObject type") { }

		public BadBizObjTypeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
