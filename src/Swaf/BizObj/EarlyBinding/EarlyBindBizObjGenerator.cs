using System;
using System.Collections;
using System.Text;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Swaf.Container;

namespace Swaf.BizObj.EarlyBinding
{
	/// <summary>
	/// <p>
	/// This class supports the creation of 'early bound' BizObjs,
	/// that is, class based wrappers for each BizObj in its config file.
	/// </p>
	/// </summary>
	public class EarlyBindBizObjGenerator
	{
		/// <summary>
		/// The order is fixed because m_templates is indexed by position in this array. For
		/// example, [7] is featureTemplate.txt and [8] is classFactoryEntryTemplate.txt. Reordering
		/// the array breaks every generate method.
		/// </summary>
		private static string[] s_fileNames = 
			{
				"classTemplate.txt","methodTemplate.txt","propertyTemplate.txt","interfaceTemplate.txt",
				"methodDefTemplate.txt","propertyDefTemplate.txt","ListTemplate.txt",
				"featureTemplate.txt","classFactoryEntryTemplate.txt"
			};

		static string[] s_assemblyAssemblyReferences =
			{
			"SwafInterfaces.dll","Swaf.dll","System.dll",
			"System.XML.dll"
			};

		private IApplication m_app;
		private IApplication m_isolatedApp;
		private string[] m_templates = new string[s_fileNames.Length];
		private ArrayList m_files = new ArrayList();
		private ArrayList m_exceptions = new ArrayList();
		private IDictionary m_typeNameMap = new Hashtable();

		public EarlyBindBizObjGenerator()
		{
			// Get the templates we will need
			setupTemplates();
		}

		/// <summary>
		/// Errors are collected rather than thrown, and a failing definition is skipped while the
		/// rest continue. m_exceptions and m_files are never reset, so a second call adds to the
		/// results of the first.
		/// </summary>
		public System.Collections.ArrayList generateFromConfig(string baseConfig,string baseLoc
							,string binLoc,string outputLocation, bool compileOutput, bool secondPassCompile, bool generateDebugInfo)
		{
			StringBuilder registrations = new StringBuilder();

			IsolatedApplication iso = null;
			try
			{
				// Definitions come from this isolated application started from baseConfig.
				// Templates are resolved through App.
				iso = new IsolatedApplication("",baseConfig,binLoc,baseLoc,baseLoc,true);
			}
			catch (Exception e)
			{
				m_exceptions.Add(new BizObjProcessingException("BizObj App isolated startup"
					,"Cannot start",e));
				return m_exceptions;
			}
			m_isolatedApp = iso.App;

			IBizObjManager bizMgr = iso.App.bizObjMgr;

			// Generate the class files for this config
			IDictionary bindings = new FlexiMap();
			
			// Spaces are removed because the id becomes part of the feature file name, e.g. "My
			// App" gives "MyAppEarlyBoundBizObjsFeature.xml".
			string appIdValue = m_isolatedApp.resMgr.getMacro("ApplicationId").Replace(" ","");
			foreach (string key in bizMgr.Definitions)
			{
				IBizObjDefinition def = null;
				try
				{
					def = bizMgr.getDefinition(key);
					// Only grab bizobjs that derive from another bizobj
					if (def.Parent != null)
					{
						// A registration is appended only after all three files are generated. A
						// definition that throws partway gets no factory entry, but any files it
						// already wrote stay in m_files.
						generateInterface(outputLocation, def);
						generateClass(outputLocation, def);
						generateClassList(outputLocation, def);

						// Each definition adds two factory entries, one for the object and one for
						// its list, e.g. "Ns::Order" gives NsOrder and NsOrderList.
						bindings["FactoryName"] = def.Name;
						bindings["ClassName"] = calcClassName(def.Name);
						registrations.Append(m_isolatedApp.resMgr.resolve(m_templates[8],bindings));
						bindings["FactoryName"] = def.Name + "List";
						bindings["ClassName"] = calcClassName(def.Name) + "List";
						registrations.Append(m_isolatedApp.resMgr.resolve(m_templates[8],bindings));
					}
				}
				catch (Exception e)
				{
					m_exceptions.Add(new BizObjProcessingException("Early bound bizobj code creation",
						"cannot create early bound interface for " + (def != null ? def.Name : key),e));
				}
			}

			// Generate the temporary client feature config file that we will use 
			// to configure the temp reg.config as well.
			StreamWriter sw;
			try
			{
				sw = File.CreateText(Path.Combine(outputLocation,appIdValue + "EarlyBoundBizObjsFeature.xml"));
				bindings["ClassFactoryEntries"] = registrations.ToString();
				sw.Write(App.resMgr.resolve(m_templates[7],bindings));
				sw.Close();

			}
			catch (Exception e)
			{
				m_exceptions.Add(new BizObjProcessingException("Feature definition to file",
					"Cannot create feature definition file",e));
			}

			// Compile all files into one DLL.  This creates the client side catalog to which clients need
			// to point in order to have access to bizobjs.
			CompilerResults cr = null;
			if (compileOutput)
			{
				try
				{
					cr = compile(outputLocation,secondPassCompile,generateDebugInfo);
				}
				catch (Exception e)
				{
					this.m_exceptions.Add(new BizObjProcessingException("Compile assembly","cannot compile code:",e));
				}
				// When the retry ran, compile has already recorded the first pass's errors. This
				// records the errors of the final result.
				if (cr != null && cr.Errors.HasErrors)
				{
					addCompilerErrors(cr);
				}
			}

			return m_exceptions;
		}

		protected void generateClass(string baseLoc, IBizObjDefinition def)
		{
			IDictionary bindings = new FlexiMap();
			string cName = calcClassName(def.Name);

			bindings["ClassName"] = cName;
			bindings["ParentName"] = this.calcInterfaceName(def.Name);
			bindings["ClassBody"] = createBody(def,m_templates[1],m_templates[2],false);
			
			string resolved = App.resMgr.resolve(m_templates[0],bindings);
			if (resolved != null)
			{
				string fileAdded = Path.Combine(baseLoc,cName + ".cs");
				StreamWriter sw = File.CreateText(fileAdded);
				sw.Write(resolved);
				sw.Close();
				m_files.Add(fileAdded);
			}
		}

		protected void generateInterface(string baseLoc, IBizObjDefinition def)
		{
			IDictionary bindings = new FlexiMap();
			string cName = calcInterfaceName(def.Name);
			bindings["InterfaceName"] = cName;
			if (def.Parent == null)
				bindings["ParentInterfaceName"] = "IBizObj";
			else
				bindings["ParentInterfaceName"] = this.calcInterfaceName(def.Parent.Name);
			bindings["InterfaceBody"] = createBody(def,m_templates[4],m_templates[5],true);

			string resolved = App.resMgr.resolve(m_templates[3],bindings);

			if (resolved != null)
			{
				string fileAdded = Path.Combine(baseLoc,cName + ".cs");
				StreamWriter sw = File.CreateText(Path.Combine(baseLoc,cName + ".cs"));
				sw.Write(resolved);
				sw.Close();
				m_files.Add(fileAdded);
			}
		}

		protected void generateClassList(string baseLoc, IBizObjDefinition def)
		{
			IDictionary bindings = new FlexiMap();
			string className = calcClassName(def.Name);

			bindings["ClassName"] = className;
			bindings["BizObjName"] = def.Name;

			string resolved = App.resMgr.resolve(m_templates[6],bindings);
			if (resolved != null)
			{
				string fileName = Path.Combine(baseLoc,className + "List.cs");
				StreamWriter sw = File.CreateText(fileName);
				sw.Write(resolved);
				sw.Close();
				m_files.Add(fileName);
			}
		}

		protected string createBody(IBizObjDefinition def,string methodTemplate,string propTemplate,bool ignoreInheritedFields)
		{
			IDictionary bindings = new FlexiMap();
			StringBuilder ret = new StringBuilder();
			foreach(IBizObjField field in def.FieldList)
			{
				// Interfaces skip inherited fields because the parent interface already declares
				// them. Classes emit every field.
				if (!ignoreInheritedFields || !field.InheritedField)
				{
					string propName = field.Name;
					// Empty names become "_default". A field named like its class gets a leading
					// underscore, because a C# member cannot share its enclosing type's name, e.g.
					// field "Order" in "Order" becomes "_Order".
					if (propName == "")
						propName = "_default";
					if (propName == cleanBizObjName(def.Name))
						propName = "_" + propName;
					// Field types not listed here produce no member.
					switch (field.BizType)
					{
						case BizFieldType.NetClass:
						{
							// Get the sample value, and if it's null, create the type from the factory
							if (field.SampleValue != null)
								bindings["PropertyType"] = field.SampleValue.GetType().FullName;
							else
								bindings["PropertyType"] = getTypeName(field.FactoryType);

							bindings["PropertyName"] = propName;
							ret.Append(App.resMgr.resolve(propTemplate,bindings));
							break;
						}
						case BizFieldType.BizObj:
						{
							bindings["PropertyName"] = propName;
							bindings["PropertyType"] = calcInterfaceName(field.getBizObjType());
							ret.Append(App.resMgr.resolve(propTemplate,bindings));
							break;
						}
						case BizFieldType.BizObjList:
						{
							bindings["PropertyName"] = propName;
							bindings["PropertyType"] = calcListName(field.getBizObjType());
							ret.Append(App.resMgr.resolve(propTemplate,bindings));
							break;
						}
						case BizFieldType.Method:
						{
							bindings["MethodName"] = propName;
							ret.Append(App.resMgr.resolve(methodTemplate,bindings));
							break;
						}
					}
				}
			}
			return ret.ToString();
		}

		protected string getTypeName(string name)
		{
			// Ok, find the prototype for this BizObjField type,
			// then return its type name.  We are asking the protptype
			// for its C# type name.  
			if (!m_typeNameMap.Contains(name))
				m_typeNameMap[name] = m_isolatedApp.factories["BizObjBizFieldTypes"].createFromNickName(name).GetType().FullName;

			return (string) m_typeNameMap[name];
		}

		protected string cleanBizObjName(string bizObjName)
		{
			// "A::B" becomes "AB". Distinct names can therefore collide, e.g. "A::B" and "AB".
			return bizObjName.Replace("::","");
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
			// we get the config CatalogHome Macro
			// and substitute that into the file prefix
			// for all of our file names
			string fileLocation = App.resMgr.resolve("$CatalogHome$/CodeTemplates/");

			// Now grab each file's contents
			// Go ahead and blow up if an exception is thrown.
			int count = 0;
			foreach (string fn in s_fileNames)
			{
				string comName = Path.Combine(fileLocation,fn);
				FileInfo fi = new FileInfo(comName);
				FileStream fs = fi.OpenRead();
				TextReader tr = new StreamReader(fs);
				m_templates[count++] = tr.ReadToEnd();
				tr.Close();
				fs.Close();
			}
		}

		protected string calcCodeTemplate()
		{
			return "";
		}

		protected void addCompilerErrors(CompilerResults rc)
		{
			foreach(CompilerError ce in rc.Errors)
			{
				m_exceptions.Add(new BizObjProcessingException("Compile assembly",ce.ToString(),null));
			}
		}
	
		protected CompilerResults compile(string baseLoc,bool tryAgain, bool generateDebugInfo)
		{
			// Now compile all files to one DLL to help precompile the static part of the client
			// library that gets sent down.
				
			// and use the App file name to name the file we will produce
			CSharpCodeProvider code = new CSharpCodeProvider();
			System.CodeDom.Compiler.ICodeCompiler comp = code.CreateCompiler();
			// The DLL is named after the ApplicationId macro.
			string compName = Path.Combine(baseLoc,m_isolatedApp.resMgr.getMacro("ApplicationId")  + ".EarlyBoundBizObjs.dll");

			CompilerParameters prm = new CompilerParameters(s_assemblyAssemblyReferences,compName,generateDebugInfo);
			string[] files = (string[])m_files.ToArray(typeof(string));
			CompilerResults rc = comp.CompileAssemblyFromFileBatch(prm,files);

			// Only one retry is made, because the recursive call passes false. Files named in
			// errors are dropped, and the remaining files are compiled again.
			if (rc.Errors.HasErrors && tryAgain)
			{
				addCompilerErrors(rc);
				// Remove the file that has errors in it, and try one more time
				foreach (CompilerError ce in rc.Errors)
				{
					try
					{
						// m_files holds paths built with baseLoc, so the error's file name is
						// combined the same way to match. A rooted file name is used unchanged by
						// Path.Combine.
						m_files.Remove(Path.Combine(baseLoc,ce.FileName));
					}
					catch
					{
					}
				}
				rc = compile(baseLoc,false,generateDebugInfo);
			}
			return rc;
		}

		protected IApplication App
		{
			get
			{
				// The global application is fetched on first use and kept afterwards.
				if (m_app == null)
					m_app = Application.globalApp;
				return m_app;
			}
		}
	}
}
