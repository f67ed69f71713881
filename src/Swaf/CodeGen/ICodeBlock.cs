using System.Text;

namespace Swaf.CodeGen
{
    /// <summary>
    /// A block of code with both a template form and a generated form.
    /// </summary>
    public interface ICodeBlock
    {
        /// <summary>
        /// Appends the generated contents to buff and returns this block for chaining.
        /// </summary>
        ICodeBlock getGeneratedContents(StringBuilder buff);

        ///<summary>Gets/Sets the contents of the buff element.</summary>
        string GeneratedContents { get; set; }

        /// <summary>
        /// Appends the template contents to buff.
        /// </summary>
        ICodeBlock getTemplateContents(StringBuilder buff);

        ///<summary>Gets teh contents of the template.</summary>
        string TemplateContents { get; }

        /// <summary>
        /// Returns a copy of this block.
        /// </summary>
        ICodeBlock Clone();
    }
}
