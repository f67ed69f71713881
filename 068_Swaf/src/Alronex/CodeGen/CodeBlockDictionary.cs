using System.Collections.Generic;
namespace Alronex.CodeGen
{
	/// <summary>
	/// Summary description for CodeBlockDictionary.
	/// </summary>
	public class CodeBlockDictionary : Dictionary<string, NamedCodeBlock>
	{
		/// <summary>
		/// Named code blocks keyed by block name; duplicate keys throw from Dictionary.Add.
		/// </summary>
		public CodeBlockDictionary()
		{
		}
	}
}
