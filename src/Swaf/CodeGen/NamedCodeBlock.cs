using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Swaf.CodeGen
{
  public class CodeBlockDictionary : Dictionary<string, NamedCodeBlock>
  {
    public CodeBlockDictionary()
    {
    }
  }

	public class NamedCodeBlock : ICodeBlock
	{
    protected NamedCodeBlock m_referencedBlock = null;  // for references to others We will track an instance to these named blocks
    protected CodeBlockDictionary    m_globalNamedCodeBlocks = null;
    protected CodeBlockDictionary    m_namedChildCodeBlocks = new CodeBlockDictionary();
    protected List<ICodeBlock>       m_orderedCodeBlocks = new List<ICodeBlock>();
    protected List<NamedCodeBlock>   m_generatedInstances = new List<NamedCodeBlock>();
    protected string         m_generatedContents = null;
    protected string         m_name = "";

    /// <summary>
    /// A copy shares the referenced block and the globals dictionary, while each child is cloned.
    /// Generated text and generated instances are not copied, so a copy starts again from the
    /// template.
    /// </summary>
    protected NamedCodeBlock(NamedCodeBlock clone)
    {
      m_referencedBlock = clone.m_referencedBlock;
      m_globalNamedCodeBlocks = clone.m_globalNamedCodeBlocks;
      m_name = clone.Name;

      foreach (ICodeBlock block in clone.m_orderedCodeBlocks)
      {
        ICodeBlock newBlock = block.Clone();
        m_orderedCodeBlocks.Add(newBlock);

        if (newBlock is NamedCodeBlock)
          m_namedChildCodeBlocks[((NamedCodeBlock)newBlock).Name] = (NamedCodeBlock)newBlock;
      }
    }

    public ICodeBlock Clone()
    {
      return new NamedCodeBlock(this);
    }
    
    public NamedCodeBlock(string name, string rawContents, CodeBlockDictionary globals)
		{
      if (globals == null)
        globals = new CodeBlockDictionary();

      m_globalNamedCodeBlocks = globals;

      if (name[0] == '$')
      {
        // On a repeated '$' name the constructor stops here, leaving the block empty with only
        // m_referencedBlock set.
        if (m_globalNamedCodeBlocks.TryGetValue(name, out m_referencedBlock))
          return; // We have already parsed this block so we are done constructorin'

        // The block is registered before its body is parsed, so a nested block with the same '$'
        // name also becomes a reference to this one.
        m_globalNamedCodeBlocks[name] = this;
      }

      m_name = name;

      Regex regex=new Regex(@"(.*?)/\*\*([\w\$]+)\*/(.*?)/\*\*(\2)\*/", RegexOptions.Singleline);
      MatchCollection matches = regex.Matches(rawContents);

      foreach(Match m in matches)
      {
        // The body is parsed recursively, so children can contain their own marked blocks.
        NamedCodeBlock b = new NamedCodeBlock(m.Groups[2].Value, m.Groups[3].Value, m_globalNamedCodeBlocks);
        m_orderedCodeBlocks.Add(new TextCodeBlock(m.Groups[1].Value));
        m_orderedCodeBlocks.Add(b);

        // References take their place in the output sequence but are kept out of the child index;
        // Dictionary.Add throws if two non-reference children share a name.
        if (b.m_referencedBlock == null)
          m_namedChildCodeBlocks.Add(b.Name, b);
      }

      // everything else after last token
      if (matches.Count != 0)
        m_orderedCodeBlocks.Add(new TextCodeBlock(
            rawContents.Substring(matches[matches.Count - 1].Index + matches[matches.Count - 1].Length)));
      else
        m_orderedCodeBlocks.Add(new TextCodeBlock(rawContents));
    }

    public string Name
    {
      get
      {
        return m_referencedBlock == null ? m_name : m_referencedBlock.Name;
      }
    }

    public string TemplateContents
    {
      get
      {
        if (m_referencedBlock != null)
          return m_referencedBlock.TemplateContents;
        else
        {
          StringBuilder buff = new StringBuilder(2048);
          getTemplateContents(buff);
          return buff.ToString();
        }
      }
    }

    public ICodeBlock getTemplateContents(StringBuilder buff)
    {
      if (m_referencedBlock != null)
        return m_referencedBlock.getTemplateContents(buff);
      else
      {
        foreach (ICodeBlock i in m_orderedCodeBlocks)
          buff.Append(i.TemplateContents);

        return this;
      }
    }

    public string GeneratedContents
    {
      get
      {
        if (m_referencedBlock != null)
          return m_referencedBlock.GeneratedContents;
        else
        {
          StringBuilder buff = new StringBuilder(2048);
          getGeneratedContents(buff);
          return buff.ToString();
        }
      }
      set
      {
        if (m_referencedBlock != null)
          m_referencedBlock.GeneratedContents = value;
        else
          m_generatedContents = value;
      }
    }

    public ICodeBlock getGeneratedContents(StringBuilder buff)
    {
      if (m_referencedBlock != null)
        return m_referencedBlock.getGeneratedContents(buff);
      else
      {
        // Contents set as a whole through GeneratedContents replace all output from the pieces and
        // the instances.
        if (m_generatedContents != null)
          buff.Append(m_generatedContents);
        else
        {
          ICodeBlock cb;
          foreach (ICodeBlock i in m_orderedCodeBlocks)
          {
            cb = i;
            cb.getGeneratedContents(buff);
          }

          foreach (NamedCodeBlock ncbi in m_generatedInstances)
          {
            cb = ncbi;
            cb.getGeneratedContents(buff);
          }
        }
        return this;
      }
    }

    public NamedCodeBlock setFormatedContents(params object[] p)
    {
      if (m_referencedBlock != null)
        return m_referencedBlock.setFormatedContents(p);
      else
      {
        // Only this block's direct text pieces are formatted; named children keep their own
        // content and must be formatted through CodeBlocks. Literal braces in the template must be
        // doubled for String.Format.
        foreach (ICodeBlock b in m_orderedCodeBlocks)
          if (b is TextCodeBlock)
            b.GeneratedContents = String.Format(b.TemplateContents, p);

        return this;
      }
    }

    public NamedCodeBlock appendFormatedContents(params object[] p)
    {
      if (m_referencedBlock != null)
        return m_referencedBlock.appendFormatedContents(p);
      else
      {
        // The returned copy can have its own children filled through its CodeBlocks before output
        // is produced.
        NamedCodeBlock newBlock = new NamedCodeBlock(this);
        m_generatedInstances.Add(newBlock);
        foreach (ICodeBlock b in newBlock.m_orderedCodeBlocks)
          if (b is TextCodeBlock)
            b.GeneratedContents = String.Format(b.TemplateContents, p);

        return newBlock;
      }
    }

    public CodeBlockDictionary CodeBlocks
    {
      get
      {
        return m_referencedBlock == null ? m_namedChildCodeBlocks : m_referencedBlock.CodeBlocks;
      }
    }
	}
}
