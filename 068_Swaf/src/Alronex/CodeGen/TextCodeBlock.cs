/*
 * Holds one fixed piece of template text as a code block: the template is kept as given, and the
 * generated text falls back to the template until GeneratedContents is set. Clone copies only the
 * template, so a clone starts with no generated text.
 */
using System.Text;
namespace Alronex.CodeGen
{
	/// <summary>
	/// Summary description for TextCodeBlock.
	/// </summary>
	public class TextCodeBlock : ICodeBlock
	{
		protected string m_templateContents;
		protected string m_generatedContents;
		
		public TextCodeBlock(string templateContents)
		{
			m_templateContents = templateContents;
		}
		public TextCodeBlock(TextCodeBlock b)
		{
			m_templateContents = b.TemplateContents;
		}

		#region ICodeBlock Members
		
		public ICodeBlock Clone()
		{
			return new TextCodeBlock(this);
		}
		
		public ICodeBlock getTemplateContents(StringBuilder buff)
		{
			buff.Append(m_templateContents);
			return this;
		}
		
		public string TemplateContents
		{
			get
			{
				return m_templateContents;
			}
		}
		#endregion

		#region ICodeBlock Members
		
		public ICodeBlock getGeneratedContents(StringBuilder buff)
		{
			// Same fallback as GeneratedContents: the template text is appended when nothing has
			// been generated.
			buff.Append((m_generatedContents != null) ? m_generatedContents : m_templateContents);
			return this;
		}
		
		public string GeneratedContents
		{
			get
			{
				return m_generatedContents ?? m_templateContents;
			}
			set
			{
				m_generatedContents = value;
			}
		}
		#endregion
	}
}
