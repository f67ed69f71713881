using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.Text.RegularExpressions;


namespace Swaf.CodeGen
{
	/// <summary>
	/// A NamedCodeBlock holds zero or more raw text blocks and named child code blocks
	/// within a given named block of code.
	/// </summary>
	public class NamedCodeBlock : ICodeBlock
	{
		#region Protected.Fields
		
		// used as the basis for clones
		protected NamedCodeBlock m_referencedBlock;

		protected CodeBlockDictionary m_globalNamedCodeBlocks;			// all the named code blocks in the given file
		
		// null until it's been generated.
		protected String m_generatedContents;

		// used when processing the code block 
		//  note that this can be a clone!
		protected CodeBlockDictionary m_namedChildCodeBlocks = new CodeBlockDictionary();

		// lists of all the named and un-named children code blocks, relative to 
		//  the current named code block
		protected List<ICodeBlock> m_orderedCodeBlocks = new List<ICodeBlock>();
		protected List<NamedCodeBlock> m_generatedInstances = new List<NamedCodeBlock>();


		protected String m_name = "";		// the name of this code block, if named, else it's an empty string

		#endregion Protected.Fields


		/// <summary>
		/// Copy constructor. It shares the referenced block and the global dictionary, and
		/// deep-clones every ordered child. Named clones are registered again by name so CodeBlocks
		/// on the copy points at the copies. Generated contents and appended instances are not
		/// copied, so the copy starts ungenerated.
		/// </summary>
		protected NamedCodeBlock(NamedCodeBlock clone)
		{
			m_referencedBlock = clone.m_referencedBlock;
			m_globalNamedCodeBlocks = clone.m_globalNamedCodeBlocks;

			// generate a CLONE of the named CodeBlocks
			//  names first
			m_name = clone.Name;

			// the unnamed blocks
			ICodeBlock cb;
			foreach (ICodeBlock unnamedCB in clone.m_orderedCodeBlocks)
			{
				cb = unnamedCB.Clone();
				m_orderedCodeBlocks.Add(cb);
				if (cb is NamedCodeBlock)
				{
					// add it to named blocks list
					m_namedChildCodeBlocks[((NamedCodeBlock)cb).Name] = (NamedCodeBlock)cb;
				}
			}
		}


		public ICodeBlock Clone()
		{
			return new NamedCodeBlock(this);
		}

		// ** This is the workhorse of making the
		// NamedBlocksOfCode structures from a string that has been marked up
		// with /**blockName*//**blockName*/ delimiters
		//
		// Process is to search for all the delimited named blocks.  These will contain blanklines
		// which are just returns/CR characters (inlined) or blank lines (a block starting a new
		// line and ending with a new line 
		//
		// "Blank lines" are lines with only white space (CRLF\s*CRLF) sequences.
		//
		// "Return characters" are only embedded CR, LF, CRLF characters within text.
		public NamedCodeBlock(String name, String rawContents, CodeBlockDictionary globals)
		{
			if (globals == null)
			{
				globals = new CodeBlockDictionary();
			}
			m_globalNamedCodeBlocks = globals;

			// Names starting with '$' are shared file-wide. The first occurrence parses its
			// contents and registers itself. Later occurrences only point at it and skip parsing,
			// so every read and write on them goes to the first. The name must be non-empty
			// because name[0] is read.
			if (name[0] == '$')
			{
				if (m_globalNamedCodeBlocks.TryGetValue(name, out m_referencedBlock))
					return;
				else
					m_globalNamedCodeBlocks[name] = this;
			}

			m_name = name;

			Regex reNamedBlockInfo = new Regex(@"(.*?)/\*\*([\w\$]+)\*/(.*?)/\*\*(\2)\*/", RegexOptions.Singleline);
			MatchCollection namedBlockMatches = reNamedBlockInfo.Matches(rawContents);

			NamedCodeBlock codeBlock;
			foreach (Match m in namedBlockMatches)
			{
				// recursively break up blocks of text
				codeBlock = new NamedCodeBlock(m.Groups[2].Value, m.Groups[3].Value, m_globalNamedCodeBlocks);

				// create the new nested blocks, and then do the black-lines processing 
				//  after we set the extra text
				m_orderedCodeBlocks.Add(new TextCodeBlock(m.Groups[1].Value));

				// track named blocks
				m_orderedCodeBlocks.Add(codeBlock);
				// A block that only refers to an earlier '$' block keeps its place in the output
				// order, but it is not listed in this block's CodeBlocks.
				if (codeBlock.m_referencedBlock == null)
				{
					m_namedChildCodeBlocks.Add(codeBlock.Name, codeBlock);
				}
			}

			// add the text after the last /**/ match
			if (namedBlockMatches.Count != 0)
				m_orderedCodeBlocks.Add(new TextCodeBlock(rawContents.Substring(namedBlockMatches[namedBlockMatches.Count - 1].Index + namedBlockMatches[namedBlockMatches.Count - 1].Length)));
			else
				// no delimiters, just add the whole thing in
				m_orderedCodeBlocks.Add(new TextCodeBlock(rawContents));
		}


		#region ICodeBlock Members

		// return the name of the code block
		public String Name
		{
			get 
			{
				// A referring block reports the name of the block it refers to.
				if (m_referencedBlock != null) 
					return m_referencedBlock.Name;
				else
					return m_name; 
			}
		}

		// return the contents that generate this NamedCodeBlock
		public string TemplateContents 
		{ 
			get 
			{
				if (m_referencedBlock != null)
					return m_referencedBlock.TemplateContents;

				StringBuilder buff = new StringBuilder(2048);
				getTemplateContents(buff);
				return buff.ToString();
			} 
		}
		public ICodeBlock getTemplateContents(StringBuilder buff)
		{
			if (m_referencedBlock != null)
				return m_referencedBlock.getTemplateContents(buff);

			// build the results from the ordered blocks
			foreach (ICodeBlock cb in m_orderedCodeBlocks)
			{
				buff.Append(cb.TemplateContents);
			}
			return this;
		}

		// (null if it hasn't been set)
		public string GeneratedContents 
		{ 
			get 
			{
				if (m_referencedBlock != null)
					return m_referencedBlock.GeneratedContents;

				StringBuilder buff = new StringBuilder(2048);
				getGeneratedContents(buff);
				return buff.ToString();
			} 
			set
			{
				// Setting the value on a referring block writes to the shared target, so every
				// occurrence of that '$' name sees it.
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

			// Once GeneratedContents is assigned directly, it replaces all child output. Otherwise
			// the ordered children are emitted first, then each appended instance in the order it
			// was added.
			if (m_generatedContents != null)
			{
				buff.Append(m_generatedContents);
			}
			else
			{
				// build the results from the children code blocks
				foreach (ICodeBlock cb in m_orderedCodeBlocks)
				{
					cb.getGeneratedContents(buff);
				}

				foreach (ICodeBlock cb in m_generatedInstances)
				{
					cb.getGeneratedContents(buff);
				}
			}
			return this;
		}

		// builds the GeneratedContents by recursing the given NamedCodeBlocks' ordered blocks
		//  which are all TextCodeBlocks
		public NamedCodeBlock setFormatedContents(params Object[] p)
		{
			if (m_referencedBlock != null)
				return m_referencedBlock.setFormatedContents(p);

			// only format the ordered blocks.  named blocks are for flexible substitution
			foreach (ICodeBlock cb in m_orderedCodeBlocks)
			{
				if (cb is TextCodeBlock)
				{
					// intrinsically reset the GeneratedContents
					cb.GeneratedContents = String.Format(cb.TemplateContents, p);
				}
			}
			return this;
		}

		public NamedCodeBlock appendFormatedContents(params Object[] p)
		{
			if (m_referencedBlock != null)
				return m_referencedBlock.appendFormatedContents(p);

			// Each call formats a fresh copy and appends it, so calling this three times emits
			// three formatted copies after this block's own output. The copy is returned so the
			// caller can fill its named children.
			NamedCodeBlock result = new NamedCodeBlock(this);
			m_generatedInstances.Add(result);
			foreach (ICodeBlock cb in result.m_orderedCodeBlocks)
			{
				if (cb is TextCodeBlock)
				{
					// intrinsically reset the GeneratedContents
					cb.GeneratedContents = String.Format(cb.TemplateContents, p);
				}
			}
			return result;
		}

		// returns the CodeBlocks that are named subcode blocks within the current code block
		public CodeBlockDictionary CodeBlocks
		{
			get 
			{
				if (m_referencedBlock != null)
					return m_referencedBlock.CodeBlocks;
				else
 {
					return m_namedChildCodeBlocks;
				}
			}
		}

		#endregion
	}
}
