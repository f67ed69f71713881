/*
 * Contract for a code block that exposes its generated and template contents, has getters that
 * take a buffer, and can be cloned.
 */
using System.Text;

using Swaf;

namespace Swaf.CodeGen{
	public interface ICodeBlock
	{
		ICodeBlock getGeneratedContents(StringBuilder buff);
		string GeneratedContents {get; set;}
		ICodeBlock getTemplateContents(StringBuilder buff);
		string TemplateContents {get;}
		ICodeBlock Clone();

	}
}
