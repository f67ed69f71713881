/*
 * Script error exception that folds the error text, context name, line and position into the
 * message and also keeps them as separate read-only properties.
 */
using System;
using Swaf;
using System.Runtime;

namespace Swaf.Script
{
	[Serializable]
	public class ScriptException : BaseException
	{
		protected string m_msg;
		protected string m_context;
		protected int m_lineNum;
		protected int m_linePos;

		public ScriptException(string msg, string context, int lineNum, int linePos) : base(String.Format("ScriptError:{0} in context '{1}' at line {2} pos {3}", msg, context, lineNum, linePos))
		{
			m_msg = msg;
			m_context = context;
			m_lineNum = lineNum;
			m_linePos = linePos;
		}

		/// <summary>
		/// innerException must not be null, because its ToString() is folded into the message as
		/// well as being passed on as the cause.
		/// </summary>
		public ScriptException(string msg, string context, int lineNum, int linePos, Exception innerException) : 
			base(String.Format("ScriptError:{0} in context '{1}' at line {2} pos {3}, innerException {4}", msg, context, lineNum, linePos,
			innerException.ToString()), innerException)
		{
			m_msg = msg;
			m_context = context;
			m_lineNum = lineNum;
			m_linePos = linePos;
		}

		public ScriptException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		public string ScriptError { get{return m_msg;} }
		public string Context { get{return m_context;} }
		public int LineNum { get{return m_lineNum;} }
		public int LinePos { get{return m_linePos;} }
	}
}
