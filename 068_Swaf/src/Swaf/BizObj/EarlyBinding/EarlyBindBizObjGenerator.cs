/*
 * Generates C# source for early-bound business objects from an application's configuration and can
 * compile it into one assembly. The constructor loads text templates; generateFromConfig starts an
 * isolated application, writes an interface, a class and a list class for each definition that has
 * a parent, gathers class factory entries into a feature XML file and optionally calls compile.
 * The generate methods add each written path to m_files for compile to read, and failures are
 * collected in m_exceptions and returned instead of thrown; both lists grow across calls on one
 * instance.
 */
using System;
using System.Collections;
using System.IO;
using Swaf.Container;
using System.Text;
using Swaf;
using Swaf.BizObj;
using System.CodeDom.Compiler;
using System.CodeDom;
using Microsoft.CSharp;

namespace Swaf.BizObj.EarlyBinding
{
	/// <summary>
	/// Summary description for EarlyBindBizObjGenerator.
	/// </summary>
	public class EarlyBindBizObjGenerator
	{
		private IApplication			m_app;
		/// <summary>
		/// Application built from the configuration being processed; it supplies the definitions,
		/// the ApplicationId macro and the field type lookups.
		/// </summary>
		private IApplication			m_isolatedApp;
		private string[]				m_templates;
		private ArrayList				m_files;
		private ArrayList				m_exceptions;
		/// <summary>
		/// Cache from field factory nickname to full .NET type name, filled by getTypeName.
		/// </summary>
		private IDictionary				m_typeNameMap;
		/// <summary>
		/// Order matters, since code reads m_templates by index: 0 class, 1 method, 2 property, 3
		/// interface, 4 method definition, 5 property definition, 6 list, 7 feature, 8 class
		/// factory entry.
		/// </summary>
		private static string[]			s_fileNames = new string[] {"classTemplate.txt","methodTemplate.txt",
																	  "propertyTemplate.txt", "interfaceTemplate.txt",
																	  "methodDefTemplate.txt", "propertyDefTemplate.txt",
																	  "ListTemplate.txt", "featureTemplate.txt",
																	  "classFactoryEntryTemplate.txt"};


		private static string[]			s_assemblyAssemblyReferences = new string[] { "SwafInterfaces.dll", "Swaf.dll", "System.dll",
													                              "System.XML.dll"};

		public EarlyBindBizObjGenerator()
		{
			m_templates				= new string[s_fileNames.Length];
			m_files					= new ArrayList();
			m_exceptions			= new ArrayList();
			m_typeNameMap			= new Hashtable();
			// Template files are read here, so a missing file makes the constructor throw.
			setupTemplates();
		}

		/// <summary> Throws exception if cannot generate, but we 
		/// now build in some recoverability on non-catastrophic errors (by trying again to compile.)
		/// </summary>
		public ArrayList generateFromConfig(string baseConfig, string baseLoc, string binLoc, string outputLocation, bool compileOutput, bool secondPassCompile, bool generateDebugInfo)
		{
			StringBuilder classFactoryEntries	   = new StringBuilder();
			IsolatedApplication iso = null;
			try
			{
				iso = new IsolatedApplication("", baseConfig, binLoc, baseLoc, baseLoc, true);
			}
			catch (Exception e)
			{
				m_exceptions.Add(new BizObjProcessingException("BizObj App isolated startup", "Cannot start", e));
				// Without the isolated application nothing else can run, so the list holds only
				// this startup failure.
				return m_exceptions;
			}
			m_isolatedApp  = iso.App;
			IBizObjManager mgr					   = iso.App.bizObjMgr;
			IDictionary tempDict = new FlexiMap();
			// Spaces are removed for the feature file name, e.g. ApplicationId "My App" gives
			// MyAppEarlyBoundBizObjsFeature.xml.
			string baseName						   = ((string)m_isolatedApp.resMgr.getMacro("ApplicationId")).Replace(" ", "");
			
			//Create all interface and class files
			foreach (string defName in mgr.Definitions)
			{
				IBizObjDefinition def = null;
				try
				{
					def = mgr.getDefinition(defName);
					// Definitions without a parent produce no code and no factory entries.
					if (def.Parent != null)
					{
						generateInterface(outputLocation, def);
						generateClass(outputLocation, def);
						generateClassList(outputLocation, def);
					
						//BizObject entry
						tempDict["FactoryName"] = def.Name;
						tempDict["ClassName"]   = calcClassName(def.Name);
						classFactoryEntries.Append(m_isolatedApp.resMgr.resolve(m_templates[8], tempDict));
						tempDict["FactoryName"] = def.Name + "List";
						tempDict["ClassName"]   = calcClassName(def.Name) + "List";
						classFactoryEntries.Append(m_isolatedApp.resMgr.resolve(m_templates[8], tempDict));
					}
				}
				catch (Exception e)
				{
					// One bad definition is recorded and the loop moves on to the next.
					m_exceptions.Add(new BizObjProcessingException("Early bound bizobj code creation", "cannot create early bound interface for " + ((def == null) ? "null" : def.Name), e));
				}
			}

			//create feature definition
			try
			{
				StreamWriter file = File.CreateText(System.IO.Path.Combine(outputLocation, baseName + "EarlyBoundBizObjsFeature.xml"));
				// The feature template is resolved with the same tempDict, so it also still
				// carries the last FactoryName and ClassName.
				tempDict["ClassFactoryEntries"] = classFactoryEntries.ToString();
				file.Write(App.resMgr.resolve(m_templates[7], tempDict));
				file.Close();
			}
			catch (Exception e)
			{
				m_exceptions.Add(new BizObjProcessingException("Feature definition to file", "Cannot create feature definition file", e));
			}

			//Compile assembly
			CompilerResults rc = null;
			if (compileOutput)
			{
				try
				{
					rc = compile(outputLocation, secondPassCompile, generateDebugInfo);
				}
				catch (Exception e)
				{
					m_exceptions.Add(new BizObjProcessingException("Compile assembly", "cannot compile code:", e));
				}
				// Compiler errors left after compile returns are added as one exception per error.
				if (rc != null && rc.Errors.HasErrors)
				{
					addCompilerErrors(rc);
				}
			}
		
			return m_exceptions;
		}

		/// <summary>
		/// Class file named after the cleaned definition name and declared against its interface;
		/// its body covers inherited fields too. The path is recorded only when the template
		/// resolves to non-null text.
		/// </summary>
		protected void generateClass(string baseLoc, IBizObjDefinition def)
		{
			IDictionary templateParams	 = new FlexiMap();
			string className			 = calcClassName(def.Name);
			templateParams["ClassName"]  = className;
			templateParams["ParentName"] = calcInterfaceName(def.Name);
			templateParams["ClassBody"]  = createBody(def, m_templates[1], m_templates[2], false);
			string text				     = App.resMgr.resolve(m_templates[0], templateParams);
			if (text != null)
			{
				string filename = System.IO.Path.Combine(baseLoc, className + ".cs");
				StreamWriter file = File.CreateText(filename);
				file.Write(text);
				file.Close();
				m_files.Add(filename);
			}
		}
		
		/// <summary>
		/// The interface body skips inherited fields, leaving them to the parent interface named
		/// here, which is IBizObj for a definition without a parent.
		/// </summary>
		protected void generateInterface(string baseLoc, IBizObjDefinition def)
		{
			IDictionary templateParams	 = new FlexiMap();
			string interfaceName		 = calcInterfaceName(def.Name);
			templateParams["InterfaceName"] = interfaceName;
			if (def.Parent == null)
				templateParams["ParentInterfaceName"] = "IBizObj";
			else
				templateParams["ParentInterfaceName"]   = calcInterfaceName(def.Parent.Name);
			templateParams["InterfaceBody"] = createBody(def, m_templates[4], m_templates[5], true);
			string text				     = App.resMgr.resolve(m_templates[3], templateParams);
			if (text != null)
			{
				string filename = System.IO.Path.Combine(baseLoc, interfaceName + ".cs");
				StreamWriter file = File.CreateText(System.IO.Path.Combine(baseLoc, interfaceName + ".cs"));
				file.Write(text);
				file.Close();
				m_files.Add(filename);
			}
		}
		
		/// <summary>
		/// List class file, e.g. SalesOrderList.cs for "Sales::Order", from template 6 with the
		/// definition name as BizObjName.
		/// </summary>
		protected void generateClassList(string baseLoc, IBizObjDefinition def)
		{
			IDictionary templateParams	 = new FlexiMap();
			string className			 = calcClassName(def.Name);
			templateParams["ClassName"]  = className;
			templateParams["BizObjName"] = def.Name;
			string text				     = App.resMgr.resolve(m_templates[6], templateParams);
			if (text != null)
			{
				string filename = System.IO.Path.Combine(baseLoc, className + "List.cs");
				StreamWriter file = File.CreateText(filename);
				file.Write(text);
				file.Close();
				m_files.Add(filename);
			}
		}
		
		/// <summary>
		/// Builds member text field by field from the given method and property templates;
		/// templateParams is reused, so keys from earlier fields remain and only the ones set for
		/// the current field change. Field types outside the four handled cases add nothing.
		/// </summary>
		protected string createBody(IBizObjDefinition def, string methodTemplate, string propTemplate, bool ignoreInheritedFields)
		{
			string bizObjName			= def.Name;
			IDictionary templateParams	= new FlexiMap();
			StringBuilder builder		= new StringBuilder();
			
			//Go through each bizfield, and add it to the text
			foreach (IBizObjField field in def.FieldList)
			{
				if (ignoreInheritedFields && field.InheritedField)
					continue;
				
				string fieldName		= field.Name;
				// An empty field name becomes "_default", and one equal to the cleaned definition
				// name gets a leading underscore, e.g. field Order in Order becomes _Order, since
				// C# does not allow a member named like its enclosing type.
				if (fieldName == "")
					fieldName				= "_default";
				if (fieldName == cleanBizObjName(def.Name))
					fieldName				= "_" + fieldName;
				switch (field.BizType)
				{ 
					case BizFieldType.Atomic:
						// Atomic fields take the runtime type of their sample value, else the type
						// the field factory creates for FactoryType.
						if (field.SampleValue != null)
							templateParams["PropertyType"]	= field.SampleValue.GetType().FullName;
						else
							templateParams["PropertyType"]	= getTypeName(field.FactoryType);
						templateParams["PropertyName"]	= fieldName;
						builder.Append(App.resMgr.resolve(propTemplate, templateParams));
						continue;
					case BizFieldType.Reference:
						templateParams["PropertyName"]			= fieldName;
						templateParams["PropertyType"]			= calcInterfaceName(field.getBizObjType());
						builder.Append(App.resMgr.resolve(propTemplate, templateParams));
						continue;
					case BizFieldType.Collection:
						templateParams["PropertyName"]			= fieldName;
						templateParams["PropertyType"]			= calcListName(field.getBizObjType());
						builder.Append(App.resMgr.resolve(propTemplate, templateParams));
						continue;
					case BizFieldType.Method:
						templateParams["MethodName"]			= fieldName;
						builder.Append(App.resMgr.resolve(methodTemplate, templateParams));
						continue;
				}
			}
			return builder.ToString();
		}

		protected string getTypeName(string name)
		{
			// Creates one instance per new nickname through the isolated application's
			// BizObjBizFieldTypes factory only to read its full type name; later lookups use the
			// cache.
			if (!m_typeNameMap.Contains(name))
				m_typeNameMap[name] = ((object)m_isolatedApp.factories["BizObjBizFieldTypes"].createFromNickName(name)).GetType().FullName;
			return (string)m_typeNameMap[name];
		}
		
		/// <summary>
		/// Removes every "::", e.g. "Sales::Order" becomes "SalesOrder"; interface, class and list
		/// names all build on it.
		/// </summary>
		protected string cleanBizObjName(string bizObjName)
		{
			return bizObjName.Replace("::", "");
		}
	
		protected string calcInterfaceName(string bizObjName)
		{
			return "I" + cleanBizObjName(bizObjName);
		}
		
		protected string calcClassName(string bizObjName)
		{
			return cleanBizObjName(bizObjName);
		}
		
		protected string calcListName(string bizObjName)
		{
			return calcClassName(bizObjName) + "List";
		}
		
		protected void setupTemplates()
		{
			// Templates come from CodeTemplates under the CatalogHome macro of the global
			// application, each file read whole into the slot matching its position in
			// s_fileNames.
			string location = App.resMgr.resolve("$CatalogHome$/CodeTemplates/");
			int count = 0;
			foreach (string name in s_fileNames)
			{
				string path = System.IO.Path.Combine(location, name);
				FileInfo sampleFile = new FileInfo(path);
				FileStream fileStream = sampleFile.OpenRead();
				TextReader reader = new StreamReader(fileStream);
				m_templates[count++] = reader.ReadToEnd();
				reader.Close();
				fileStream.Close();
			}
		}

		protected string calcCodeTemplate()
		{
			return "";
		}
		
		protected void addCompilerErrors(CompilerResults rc)
		{
			foreach(CompilerError error in rc.Errors)
			{
				m_exceptions.Add(new BizObjProcessingException("Compile assembly", error.ToString(), null));
			}
		}
		
		/// <summary>
		/// Compiles every recorded file into ApplicationId plus ".EarlyBoundBizObjs.dll" in
		/// baseLoc. With tryAgain, first-pass errors are recorded, files named in them are dropped
		/// from m_files and the rest is compiled once more with tryAgain false, so there are at
		/// most two passes; errors of the last pass are left for the caller.
		/// </summary>
		protected CompilerResults compile(string baseLoc, bool tryAgain, bool generateDebugInfo)
		{
			CSharpCodeProvider provider = new CSharpCodeProvider();
			ICodeCompiler compiler      = provider.CreateCompiler();
			string outputfile			= System.IO.Path.Combine(baseLoc, m_isolatedApp.resMgr.getMacro("ApplicationId") + ".EarlyBoundBizObjs.dll");
			CompilerParameters param    = new CompilerParameters(s_assemblyAssemblyReferences, outputfile, generateDebugInfo);
			string[] files				= (string[])m_files.ToArray(typeof(string));
			CompilerResults rc			= compiler.CompileAssemblyFromFileBatch(param, files);
			if (rc.Errors.HasErrors)
			{
				if (tryAgain)
				{
					addCompilerErrors(rc);
					foreach (CompilerError error in rc.Errors)
					{
						try
						{
							m_files.Remove(System.IO.Path.Combine(baseLoc, error.FileName));
						}
						catch{}
					}
			
					//Compile assembly again (for some unknown reason, compilation of bizobjs depends on each other
					//causing intial problems.... the codedom does not give us a way to figure out the dependent results....
					rc					= compile(baseLoc, false, generateDebugInfo);
				}
			}
			return rc;
		}
		
		/// <summary>
		/// Global application, fetched on first use and cached in m_app.
		/// </summary>
		protected IApplication App
		{
			get
			{
				if (m_app == null)
					m_app = Application.globalApp;
				return m_app;
			}
		}
	}
}
