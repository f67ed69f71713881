using System;

namespace Swaf.BizObj
{
	/// <summary>
	/// An attempt has been made to load a bizobject of a type that is not supported by the applicaiton.
	/// </summary>
    [Serializable]
	public class BadBizObjTypeException : BaseException
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public BadBizObjTypeException(string bizObjType) : base(bizObjType + ": no such BusinessObject type") {}

        /// <summary>For standard exception constructor</summary>
        public BadBizObjTypeException (System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) 
            : base (info, context) {}
	}

	/// <summary>
	/// An error occurred while parsing some data for a bizobject.
	/// </summary>
    [Serializable]
	public class ParseError : BaseException
	{
		public ParseError(string message) : base(message) {}
        public ParseError(string message, Exception innerException) : base(message, innerException) {}
        /// <summary>For standard exception constructor</summary>
        public ParseError (System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) 
            : base (info, context) {}
    }

	/// <summary>
	/// An index that was out of range was used.
	/// </summary>
    [Serializable]
	public class IndexOutOfRangeException : BaseException
	{
		public IndexOutOfRangeException(string message) : base(message) {}
		public IndexOutOfRangeException(string message, Exception innerException) : base(message, innerException) {}

        /// <summary>For standard exception constructor</summary>
        public IndexOutOfRangeException (
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) 
            : base (info, context) {}
	}

    /// <summary>
    /// Exception that can be thrown by BaseBizObj.get() etc. Not thrown by SwafBizObj code, but calling code can
    /// catch it and pretty it up if it makes sense (RuleCallContext.get() and Presentation Examples does).
    /// Can be serialized (by remoting) as would all Exception classes.
    /// </summary>
    [Serializable]
    public class BadBizObjFieldException : BaseException
    {
        /// <summary>Constructor</summary>
        /// <param name="bizObj">The original bizobj that was incorrectly asked for</param>
        /// <param name="name">Name of the field that was incorrectly asked for</param>
        /// <param name="details">Extra details. See throw sites</param>
        public BadBizObjFieldException(IBizObj bizObj, string name, string details)
            : base(bizObj.type.Name + "." + name + ": " + details)
        {
            bizObj_ = bizObj ;
            name_ = name ;
            details_ = details ;
        }

        /// <summary>Constructor</summary>
        /// <param name="bizObjType">The description of the original bizobj that was incorrectly asked for</param>
        /// <param name="name">Name of the field that was incorrectly asked for</param>
        /// <param name="details">Extra details. See throw sites</param>
        public BadBizObjFieldException(string bizObjType, string name, string details)
            : base(bizObjType + "." + name + ": " + details)
        {
           bizObjType_ = bizObjType ;
           name_ = name ;
           details_ = details ;
        }
        
        /// <summary>For standard exception constructor</summary>
        public BadBizObjFieldException (System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) 
            : base (info, context) {}

        /// <summary>Return a canonical message</summary>
        public override string Message
        {
            get
            {
                return string.Format("{0}.{1}:{2}",
                    bizObj_ == null ? bizObjType_ : bizObj_.type.Name,
                    name_,
                    details_) ;
            }
        }

        public virtual string MessageLastPart {
            get { return details_ ; }
        }

        // Accessors
        /// <summary> Find the bizObj if possible (may fail for non-top-level objs) </summary>
        /// <returns>BizObj or null</returns>
        public virtual IBizObj bizObj()       {   return bizObj_ ;    }

        /// <summary>Find the string type of the biz object</summary>
        public virtual string bizObjType()    {   return bizObj_ == null ? bizObjType_ : bizObj_.type.Name ;}
        
        /// <summary>Find the problem field name</summary>
        public virtual string fieldName()     {   return name_ ;    }

        // Data members - made protected for derived class exceptions
        internal protected IBizObj bizObj_ ;
        internal protected string name_    ;
        internal protected string details_ ;
        internal protected string bizObjType_ ;
    }
}
