using System;
using System.Runtime.Serialization;

namespace Swaf.BizObj.EarlyBinding
{
	/// <summary>
	/// The BizObjProcessingException class is a custom exception that is thrown during the loading stage of a
	/// BizObj or when a BizAction cannot impose metadata.  BizObjProcessingException desends from ApplicationException.
	/// </summary>
	/// <remarks>
	/// "Stage" describes at which point in the processing of the BizObj that the exception happened.  There are currently 
	///  two situations: "Loading" or "Imposing Metadata".
	///  
	/// If there are no other exceptions, this exception is thrown from EarlyBindingFilter to define why the object could
	/// not be created.
	/// </remarks>
	public class BizObjProcessingException : BaseException
	{
		protected string m_stage;

        /// <summary>
        /// The stage is kept separately and also prefixed to the message, e.g. "Loading : bad
        /// field".
        /// </summary>
        public BizObjProcessingException(string stage, string msg, System.Exception e)
            : base(stage + " : " + msg, e)
		{ m_stage= stage; }

        /// <summary>
        /// m_stage is not read from the serialization data, so Stage is null after deserializing.
        /// </summary>
        public BizObjProcessingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

		public string Stage { get { return m_stage; } }
	}
}
