using System;
using System.Runtime.Serialization;


namespace Swaf.Script
{
  /// <summary>
  /// Extends BaseException to wrap errors that occur during the compiling and running of a script.
  /// </summary>
  [Serializable]
	public class ScriptException : BaseException
  {
    /// <summary>
    /// Public constructor with parameters
    /// </summary>
    /// <param name="msg">the error</param>
    /// <param name="context">the context in which the error occurred</param>
    /// <param name="lineNum">the line number at which the error occurred</param>
    public ScriptException(string msg, string context, int lineNum, int linePos)
      : base(string.Format("ScriptError:{0} in context '{1}' at line {2} pos {3}",
      msg, context, lineNum, linePos))
    {
      m_msg = msg;
      m_context = context;
      m_lineNum = lineNum;
      m_linePos = linePos;
    }


    /// <summary>
    /// Public constructor with parameters
    /// </summary>
    /// <param name="msg">the error</param>
    /// <param name="context">the context in which the error occurred</param>
    /// <param name="lineNum">the line number at which the error occurred</param>
    public ScriptException(string msg, string context, int lineNum, int linePos, Exception innerException)
      : base(string.Format("ScriptError:{0} in context '{1}' at line {2} pos {3}, innerException {4}",
      msg, context, lineNum, linePos, innerException.ToString()), innerException)
    {
      m_msg = msg;
      m_context = context;
      m_lineNum = lineNum;
      m_linePos = linePos;
    }

    /// <summary>
    /// Constructor used during deserialization
    /// </summary>
    /// <param name="info">SerializationInfo for the current operation</param>
    /// <param name="context">StreamingContext for the current operation</param>
    public ScriptException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    /// <summary>
    /// Accessor for the error message
    /// </summary>
    public string ScriptError
    {
      get { return m_msg; }
    }

    /// <summary>
    /// Accessor for the context
    /// </summary>
    public string Context
    {
      get { return m_context; }
    }

    /// <summary>
    /// Accessor for the line number
    /// </summary>
    public int LineNum
    {
      get { return m_lineNum; }
    }

    /// <summary>
    /// Accessor for the line position
    /// </summary>
    public int LinePos
    {
      get { return m_linePos; }
    }

    /// <summary>
    /// The error message
    /// </summary>
    protected string m_msg;
    /// <summary>
    /// The context in which the error/exception occurred
    /// </summary>
    protected string m_context;
    /// <summary>
    /// The line number on which the error/exception occurred
    /// </summary>
    protected int m_lineNum;
    /// <summary>
    /// The position on the line where the error or exception occurred
    /// </summary>
    protected int m_linePos;
  }
}
