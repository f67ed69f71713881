/*
 * Hosts one .NET script language through a VSA engine and is also that engine's site. The
 * constructor builds the engine from the "NetScriptLanguages" factory, adds assembly references
 * and an import header taken from the NetScriptingConfigManager in appData, and creates a single
 * code item into which every loaded script is appended. Nothing is compiled until
 * completeInitialization calls Compile then Run, so scripts must be loaded first.
 * invokeScriptFunction then calls static methods of the compiled assembly through reflection, and
 * the engine is closed when the application shuts down.
 */
using System;
using System.Text;
using System.Security;
using System.Reflection;
using System.Drawing.Imaging;
using System.Data.OleDb;
using System.Xml.Xsl;
using System.Xml.XPath;

using Microsoft.Vsa;
using Alronex;
using Alronex.Resource;

using RefEmit=System.Reflection.Emit;


namespace Alronex.Script
{
	public class VsaScriptEnvironment : IScriptEnvironment, IVsaSite 
	{
		protected IVsaEngine m_engine=null;
		protected IVsaCodeItem m_scriptCode=null;

		/// <summary>
		/// When no "NetScriptLanguages" factory is registered, m_engine and m_scriptCode stay null.
		/// </summary>
		public VsaScriptEnvironment(string scriptLanguage)
		{
			IClassFactory fact = Application.currentApp.factories["NetScriptLanguages"];
			IResourceManager rm = Application.globalApp.resMgr;
			if( fact != null )
			{
				m_engine = (IVsaEngine)fact.createFromNickName(scriptLanguage,true);
				// The root moniker and site are set before InitNew, which a VSA engine requires.
				m_engine.RootMoniker="com.Swafdev://"+scriptLanguage;
				m_engine.Site=this;
				m_engine.InitNew();
				m_engine.RootNamespace="Alronex";
				m_engine.Name="Alronex";
				m_engine.SetOption("CLSCompliant",true);

				// add some references
				NetScriptingConfigManager ncfg = (NetScriptingConfigManager)
					Application.currentApp.appData["sysObjs-NetScriptingConfig"];
				if( ncfg != null )
				{
					IVsaReferenceItem mscorlib;
					foreach( string assyName in ncfg.AssemblyReferences )
					{
						string assyFile = rm.resolve(assyName);
						if( assyFile.ToLower().StartsWith("file://") )
						{
							assyFile=assyFile.Substring(7);
						}
						// The same path serves as both the item name and the assembly name.
						mscorlib = (IVsaReferenceItem)
							m_engine.Items.CreateItem(assyFile,VsaItemType.Reference, VsaItemFlag.None);
						mscorlib.AssemblyName = assyFile;
					}
				}
				else
				{
					Application.currentApp.Log.println(-1,
						"Unable to locate NetScriptingConfigManager in Application.currentApp.appData['sysObjs-NetScriptingConfig'].  The system may not be configured appropriately");
				}

				// Add some global code
				m_scriptCode = (IVsaCodeItem) 
					m_engine.Items.CreateItem("scriptcode", VsaItemType.Code, VsaItemFlag.Class );

				if( ncfg != null )
				{
					StringBuilder imports = new StringBuilder();
					foreach( string importStatement in ncfg.PackageImports )
					{
						// Each configured package becomes one line, e.g. "System.Data" gives
						// "import System.Data;\n".
						imports.Append("import ").Append(rm.resolve(importStatement)).Append(";\n");
					}
					m_scriptCode.AppendSourceText(imports.ToString());
				}

				((IAppManagement)Application.globalApp).OnAppShutdown += 
					new AppShutdownRequest(this.VsaScriptEnvironment_OnAppShutdown);
			}

		}

		private void VsaScriptEnvironment_OnAppShutdown(IApplication app)
		{
			if( m_engine != null )
				m_engine.Close();
		}

		/// <summary>
		/// Completes the initialization of this engine.  It triggers the compilation and run steps.
		/// </summary>
		public void completeInitialization()
		{
			m_engine.Compile();
			m_engine.Run();
		}

		/// <summary>
		/// Loads a script by name, from its contents.
		/// </summary>
		public void loadScript(string name, string script)
		{
			// The name is not used; all scripts are concatenated into one source text.
			m_scriptCode.AppendSourceText(script);
		}

		public object createObject(string factory)
		{
			return null;
		}

		public object invokeScriptFunction(string functionName, params object[] functionParams)
		{
			// Compiled functions receive null and then the engine ahead of the caller's arguments,
			// e.g. two parameters produce [null, engine, p0, p1].
			object[] scriptArgs = new object[2+functionParams.Length];
			scriptArgs[0]=null;
			scriptArgs[1]=m_engine;
			for( int i=0;i<functionParams.Length;i++)
			{
				scriptArgs[2+i]=functionParams[i];
			}
			string itemName = "JScript 0";
			// GetType with throwOnError true throws if the type is absent; the method is invoked
			// as static with a null target.
			Type t = m_engine.Assembly.GetType(itemName, true, false);
			MethodInfo mi = t.GetMethod(functionName);
			return mi.Invoke(null, scriptArgs);
		}

		#region IVsaSite Members

		public object GetEventSourceInstance(string itemName, string eventSourceName)
		{
			return null;
		}

		public object GetGlobalInstance(string name)
		{
			return null;
		}

		public void Notify(string notify, object info)
		{
		}

		/// <summary>
		/// Logs the error with the whole source text; returning false tells the engine to stop
		/// reporting further errors.
		/// </summary>
		public bool OnCompilerError(IVsaError error)
		{
			Application.currentApp.Log.write(string.Format("Script compile error:{0}",error.ToString()));
			Application.currentApp.Log.write(m_scriptCode.SourceText);
			return false;
		}


		public void GetCompiledState(out byte[] pe, out byte[] debugInfo)
		{
			pe=null;
			debugInfo=null;
		}

		#endregion
	}
}
