/*
 * Holds one stretch of literal template text plus optional generated text; until generated text is
 * set, every read of the generated contents returns the template unchanged.
 */
using System.Text;

namespace Swaf.CodeGen
{
    public class TextCodeBlock : ICodeBlock
    {
    protected string m_templateContents = null;
    protected string m_generatedContents = null;

    public TextCodeBlock(string templateContents)
    {
      m_templateContents = templateContents;
    }

    /// <summary>
    /// Only the template is copied, so a clone starts with no generated text.
    /// </summary>
    public TextCodeBlock(TextCodeBlock b)
    {
      m_templateContents = b.TemplateContents;
    }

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

    public ICodeBlock getGeneratedContents(StringBuilder buff)
    {
      buff.Append(m_generatedContents != null ? m_generatedContents : m_templateContents);
      return this;
    }

    public string GeneratedContents
    {
      get
      {
        return m_generatedContents != null ? m_generatedContents : m_templateContents;
      }
      set
      {
        m_generatedContents = value;
      }
    }
  }
}
