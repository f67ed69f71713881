using System;

namespace Swaf.CodeGen
{
	/// <summary>
    /// Exception raised by code generation.
	/// </summary>
	public class CodeGenException : Swaf.BaseException
	{
		/// <summary>
		/// This exception signals the code generation encountered a problem while writing.
		/// </summary>
		/// <param name="msg"></param>
		public CodeGenException(string msg) : base(msg)
		{
		}
	}
}
