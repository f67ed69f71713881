/*
 * Reports a bad field on a business object. It keeps the object or its type name, the field name
 * and the details, so callers can read them separately or as one Message.
 */
using System;
using System.Runtime;
using Swaf;
using Swaf.Container;

namespace Swaf.BizObj
{
	[Serializable]
	public class BadBizObjFieldException : BaseException
	{
		protected internal IBizObj bizObj_;
		protected internal string name_;
		protected internal string details_;
		protected internal string bizObjType_;

		public BadBizObjFieldException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}

		/// <summary>
		/// Rebuilt on each read from the stored parts, preferring the live object's type name; for
		/// type Customer, field age and details negative this yields Customer.age:negative.
		/// </summary>
		override public string Message { get { return String.Format("{0}.{1}:{2}", bizObj_ == null ? bizObjType_ : bizObj_.type.Name, name_, details_);} }
		virtual public string MessageLastPart {get{return details_;}}

		/// <summary>
		/// bizObj must not be null, because its type name is read while building the base message.
		/// </summary>
		public BadBizObjFieldException(IBizObj bizObj, string name, string details) : base(bizObj.type.Name + "." + name + ": " + details)
		{
			bizObj_ = bizObj;
			name_ = name;
			details_ = details;
		}

		public BadBizObjFieldException(string bizObjType, string name, string details) :  base(bizObjType + "." + name + ": " + details)
		{
			bizObjType_ = bizObjType;
			name_ = name;
			details_ = details;
		}

		virtual public IBizObj bizObj() { return bizObj_; }
		virtual public string bizObjType() { return bizObj_ == null ? bizObjType_ : bizObj_.type.Name; }
		virtual public string fieldName() { return name_; }
		
	}
}
