using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.CodeDom;
using Swaf.DataAccess;
using Swaf.Container;
using Microsoft.CSharp;
using System.IO;

namespace Swaf.CodeGen
{
  /// <summary>
  /// This is a generic class that is useful for generating things in based on CodeDom.  To use it,
  /// you provide a root code block, which is a text file containing special code generation markers.
  /// These markers can contain simple substitutions (nameAddress), code blocks (Codeblock|foreach), 
  /// or logic blocks (LogicBlock:if ( ==)).  
  /// <param name="classTemplateName">The name of the code template file that contains the basic structure of your class.  The complete
  /// class template must be in a single file. See more specific template child classes for members marked virtual.</param>
  /// </summary>
  public class CodeClass
  {
    
    /// <remarks>
    /// The root of the DAR being executed
    /// </remarks>
    protected NamedCodeBlock m_rootBlock;
    #region constructors
        public static string GenBinLocation
        {
            get
            {
                string location = Application.globalApp.resMgr.resolve("$ConfigParam1$");
                if (location.StartsWith(@"file://")) location = location.Substring(7);
                string processingDir = Path.Combine(location, @"GenBin\");
                DirectoryInfo di = new DirectoryInfo(processingDir);
                return di.FullName;
            }
        }
        public CodeClass(string classTemplateName, bool generateDll, bool includeDebugInfo) 
            : this(classTemplateName)
        {
            this.m_generateDll = generateDll;
            this.m_includeDebugInfo = includeDebugInfo;
        }
        

        protected bool m_generateDll = false;
        protected bool m_includeDebugInfo = false;

        /// <remarks>
        /// Constructor.
        /// </remarks>
        public CodeClass(string classTemplateName) 
        {
            using (TextReader reader = new StreamReader(AssRez.Instance.getResource(classTemplateName + ".cs")))
            {
                string classTemplate = reader.ReadToEnd();
                m_rootBlock = new NamedCodeBlock("root", classTemplate, null);
            }
        }
    #endregion

        /// <remarks>
        /// List of referenced assemblies (full path names)
        /// </remarks>
        protected List<string> m_referencedAssemblies = new List<string>();

    #region Add References
    public void addReference(string assemblyName)
    {
        m_referencedAssemblies.Add(assemblyName);
    }
    #endregion
    #region CodeBlocks
    public CodeBlockDictionary CodeBlocks
    {
      get { return m_rootBlock.CodeBlocks; }
    }
    #endregion
    
    #region generateClassText
    /// <summary>
    /// Compiles the root code block using the codeDom.  This causes the root code block to get compiled, which
    /// means that all static and dynamic elements in it are placed into their final form.  Resulting code
    /// is stored in the root code block
    /// </summary>
    public string generateClassText()
    {
      return m_rootBlock.GeneratedContents;
    }
    #endregion
    
    #region createInstance
    
    /// <remarks>
    /// Core compiler function.
    /// </remarks>
    public object createInstance(string generatedTypeName)
    {
      //We issue a new compiler for every call to this function in the off-chance that an exception gets
      //thrown and we are left in an indeterminate state.
      CSharpCodeProvider codeProvider = new CSharpCodeProvider();
      // A new provider and compiler are made on every call, so a failed compile does not leave
      // state behind for the next one.
      ICodeCompiler codeCompiler = codeProvider.CreateCompiler();
      CompilerParameters compilerParams = new CompilerParameters();
      foreach (string assemblyName in m_referencedAssemblies)
      {
          string fullPath = Application.globalApp.resMgr.resolve(assemblyName);
          if (fullPath.StartsWith(@"file://")) fullPath = fullPath.Substring(7);
          compilerParams.ReferencedAssemblies.Add(fullPath);
      }

      compilerParams.IncludeDebugInformation = this.m_includeDebugInfo;
      string classText = this.generateClassText();



      CompilerResults compilerResults = null;
      string genCodeLocation = GenBinLocation;
      if (!m_generateDll)
      {
          compilerParams.GenerateInMemory = true;
          compilerResults = codeCompiler.CompileAssemblyFromSource(compilerParams, classText);
      }
      else
      {
          // A DLL build writes GenBin\<type>.dll, so compiling the same type name twice overwrites
          // the file, or fails if that file is loaded.
          Directory.CreateDirectory(genCodeLocation);
          compilerParams.OutputAssembly = Cmn.pathCombine(genCodeLocation, generatedTypeName + ".dll");
          if (this.m_includeDebugInfo)
          {
              // With debug info, the source is compiled from a saved .cs file so the debugger can
              // find it, and temp files are kept next to it.
              File.WriteAllText(Path.Combine(genCodeLocation, generatedTypeName + ".cs"), classText);
              compilerParams.TempFiles = new TempFileCollection(genCodeLocation, false);
              compilerResults = codeCompiler.CompileAssemblyFromFile(compilerParams, Path.Combine(genCodeLocation, generatedTypeName + ".cs"));
          }
          else
              compilerResults = codeCompiler.CompileAssemblyFromSource(compilerParams, classText);
      }

      if (compilerResults.Errors.HasErrors)
      {

        System.Text.StringBuilder compileErrors = new System.Text.StringBuilder();
        for(int i=0; i<compilerResults.Errors.Count; i++)
        {
          CompilerError err = compilerResults.Errors[i];
          compileErrors.AppendFormat("Compile Error {0} of {1}: {2}\n", i+1, compilerResults.Errors.Count, compilerResults.Errors[i]);
        }
          throw new CodeGenException(compileErrors.ToString());
      }

      // CreateInstance returns null when generatedTypeName is not a fully qualified type in the
      // compiled assembly.
      object genObj = compilerResults.CompiledAssembly.CreateInstance(generatedTypeName);

      //That's it, we are done, result of the class generation is contained in genObj.
      //It's up to the calling function to cast the result.
      return genObj;
    }
    #endregion
    
    protected IApplication App { get {return Application.currentApp;} }
    
    private static int s_uniqueCount = 1;
  } //class CodeClass
}
