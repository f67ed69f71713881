/*
 * Exception that records the processing stage at which business object handling failed, alongside
 * the message and inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.BizObj.EarlyBinding
{
	/// <summary>
	/// Summary description for BizObjProcessingException.
	/// </summary>
	public class BizObjProcessingException : Swaf.BaseException
	{
		protected string m_stage;

		/// <summary>
		/// The message is the stage and the text joined by " : ", e.g. stage "load" and text "bad
		/// type" give "load : bad type".
		/// </summary>
		public BizObjProcessingException(string stage, string msg, Exception e) : base(stage + " : " + msg, e)
		{
			m_stage = stage;
		}

		public BizObjProcessingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public string Stage { get { return m_stage; } }
	}
}
