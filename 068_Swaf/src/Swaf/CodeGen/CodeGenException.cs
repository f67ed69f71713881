/*
 * Exception for code generation errors; it only passes its message to BaseException.
 */
using Swaf.ExceptionSupport;

namespace Swaf.CodeGen
{
	public class CodeGenException : BaseException
	{
    public CodeGenException(string msg) : base(msg)
    {}
	}
}
