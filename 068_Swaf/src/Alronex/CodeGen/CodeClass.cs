using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;
namespace Alronex.CodeGen
{
	/// <summary>
	/// Summary description for CodeClass.
	/// </summary>
	public class CodeClass
	{
        public static string GenBinLocation
		{
			get
			{
                string binLoc = Application.globalApp.resMgr.resolve("$ConfigParam1$bin\\");
                if (binLoc.StartsWith("file://"))
                    binLoc = binLoc.Substring("file://".Length);
				string location = Path.Combine(binLoc,  @"..\GenBin\");		
				DirectoryInfo di = new DirectoryInfo(location);
				return di.FullName;
			}
		}


		protected NamedCodeBlock m_rootBlock;
		static private int s_uniqueCount=1;
		
		/*temp args for extension*/
		protected bool m_generateDll;
		protected bool m_includeDebugInfo;

		public CodeClass(string classTemplateName, bool generateDll, bool includeDebugInfo):this(classTemplateName)
		{
			m_generateDll = generateDll;
			m_includeDebugInfo = includeDebugInfo;
		}
		
		protected List<string> m_referencedAssemblies = new List<string>();
		/// <summary>
		/// The assembly is first loaded by the name before the last dot, then by the name before
		/// the first dot; the template is the embedded resource named classTemplateName + ".cs".
		/// </summary>
		public CodeClass(string classTemplateName)
		{
			Assembly asm = null;
			int index = classTemplateName.LastIndexOf(".");
			if (index != -1)
			{
				asm = Assembly.LoadWithPartialName(classTemplateName.Substring(0, index));
			}
			if (asm == null)
			{
				index = classTemplateName.IndexOf(".");
				if (index != -1)
				{
					asm = Assembly.LoadWithPartialName(classTemplateName.Substring(0, index));
				}
			}
			// asm is still null when neither name loads, and then this line throws.
			TextReader sr = new StreamReader(asm.GetManifestResourceStream(classTemplateName + ".cs"));
			string templateBufferContents = sr.ReadToEnd();
			sr.Close();
			m_rootBlock = new NamedCodeBlock("root", templateBufferContents, null);
		}

		public void addReference(string assemblyName)
		{
			m_referencedAssemblies.Add(assemblyName);
		}
		
		public CodeBlockDictionary CodeBlocks
		{
			get
			{
				return m_rootBlock.CodeBlocks;
			}
		}

		public string generateClassText()
		{
			return m_rootBlock.GeneratedContents;
		}

		/// <summary>
		/// Compiles the generated text and creates generatedTypeName from the result; on any
		/// compile error, all messages are gathered into a CodeGenException.
		/// </summary>
		public object createInstance(string generatedTypeName)
		{
			CSharpCodeProvider cp = new CSharpCodeProvider();
			ICodeCompiler compiler = cp.CreateCompiler();
			CompilerParameters parms = new CompilerParameters();

			/*add the assembly references*/
			foreach (string strAsm in m_referencedAssemblies)
			{
				string resolvedRef = Application.globalApp.resMgr.resolve(strAsm);
                if (resolvedRef.StartsWith("file://"))
                    resolvedRef = resolvedRef.Substring("file://".Length);
				parms.ReferencedAssemblies.Add(resolvedRef);
			}
			/*set whether should generate debug or not*/
			parms.IncludeDebugInformation = m_includeDebugInfo;

			string templateContents = generateClassText();
			CompilerResults results = null;

            string binLocation = GenBinLocation;

			if (!m_generateDll)
			{
				/*dont allow code to generate to disk unless explicitly, this is a security thing*/

				/*set the parameters so code is generated in memory*/
				parms.GenerateInMemory = true;

				/*generate new code*/
				results= compiler.CompileAssemblyFromSource(parms, templateContents);

			}
			else
			{
				/*create our temp directory if it doesnt exist*/
				System.IO.Directory.CreateDirectory(binLocation);
				// A DLL with the same type name overwrites the earlier file, and compiling fails
				// if that file is still locked by a loaded assembly.
				parms.OutputAssembly = Cmn.pathCombine(binLocation, generatedTypeName + ".dll");

				// Writing the source to disk lets the debug info point to a file that stays
				// readable.
				if (m_includeDebugInfo)
				{
					/*write out the template contents into a temp location*/
					File.WriteAllText
						(Path.Combine
							(binLocation, generatedTypeName + ".cs"), 
							templateContents);

					/*this overrides the default compilation directory..so .cs files wont 
					 * continually appear in our class dir*/
					parms.TempFiles = new TempFileCollection(binLocation, false);

					/*dont generateinMemory, specify a particular file*/
					results = compiler.CompileAssemblyFromFile(parms,
							Path.Combine
							(binLocation, generatedTypeName + ".cs"));
				}
				else
				{
					results = compiler.CompileAssemblyFromSource(parms, templateContents);
				}

			}


			if (results.Errors.HasErrors)
			{
				StringBuilder tempBuff = new StringBuilder();
				for(int i=0; i < results.Errors.Count; i++)
				{
					CompilerError compErr = results.Errors[i];
					tempBuff.AppendFormat("Compile Error {0} of {1}: {2}\n",
						(i+1).ToString(), 
						results.Errors.Count.ToString(),
						results.Errors[i].ToString()
						);
				}
				throw new CodeGenException(tempBuff.ToString());
			}
			
			/*create the type instance!*/
			return results.CompiledAssembly.CreateInstance(generatedTypeName);
		}
		
		protected IApplication App
		{
			get
			{
				return Application.currentApp;
			}
		}
	}
}
