/*
 * Routes script loading, function definitions, object creation and function calls to one script
 * environment per language name. Environments are made on first use by the "ScriptLanguages"
 * factory and cached in m_scriptEngines. m_loadedScripts records script URIs already read, so each
 * location is fetched at most once. completeInitialization only reaches environments requested
 * before it runs, so scripts should be loaded before calling it.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security;
using System.Drawing.Imaging;

using Microsoft.Vsa;
using Alronex;
using Alronex.Resource;

namespace Alronex.Script
{
	/// <summary>
	/// Is a manager that manages scripting engines.
	/// </summary>
	public class ScriptManager: IScriptManager
	{
        /// <summary>
        /// Used as a set: keys are script URIs that were read successfully, and each value is the
        /// key itself.
        /// </summary>
        protected IDictionary m_loadedScripts;
		/// <summary>
		/// Maps a language name to its IScriptEnvironment; the Hashtable compares keys exactly, so
		/// "JScript" and "jscript" would get two separate environments.
		/// </summary>
		protected IDictionary m_scriptEngines;

		public ScriptManager()
		{
			m_loadedScripts = new Hashtable();
			m_scriptEngines = new Hashtable();
		}

		/// <summary>
		/// A language first requested after this call is not initialized here.
		/// </summary>
		public void completeInitialization()
		{
			foreach( IScriptEnvironment env in m_scriptEngines.Values )
			{
				env.completeInitialization();
			}
		}

        /// <summary>
        /// WebRequest picks the protocol from the URI scheme; any read error is swallowed, leaving
        /// script null so the failure is only logged and the location is not recorded, allowing a
        /// later retry.
        /// </summary>
        public void loadScript(string scriptLanguage, System.Uri scriptLocation)
        {
			if( !m_loadedScripts.Contains(scriptLocation) )
			{
				WebRequest req = WebRequest.Create(scriptLocation);
				StreamReader sr;
				string script = null;
				try
				{
					sr = new StreamReader(req.GetResponse().GetResponseStream());
					script = sr.ReadToEnd();
					sr.Close();
				}
				catch(Exception )
				{
				}
				if( script != null )
				{
					m_loadedScripts[scriptLocation]=scriptLocation;
					this.getScriptingEngine(scriptLanguage).loadScript(scriptLocation.ToString(), script);
				}
				else
				{
					Application.currentApp.Log.println(-1,
						"Couldnt read contents from "+scriptLocation.AbsoluteUri);
				}
			}
        }

		/// <summary>
		/// Wraps the body in a function declaration matched without regard to case, e.g. jscript,
		/// "add", ["a","b"], "return a+b;" gives "function add(a,b)\n{ return a+b; }\n"; other
		/// languages get the body unchanged.
		/// </summary>
		public void defineFunction(string scriptLanguage, string functionName, string[] paramNames, string functionBody)
		{
      string script=null;
			if (string.Compare(scriptLanguage, "jscript", true) == 0 || string.Compare(scriptLanguage, "jscript.net", true) == 0)
			{
				script = string.Format("function {0}({1})\n{{ {2} }}\n",functionName,string.Join(",",paramNames),functionBody);
			}
			else if (string.Compare(scriptLanguage, "vbscript", true) == 0)
			{
				// VBScript returns by assigning to the function name, so the body must set a
				// variable named retval, which becomes the result.
				script = string.Format("function {0}({1})\n{2}\n{0}=retval\nend function\n",functionName, string.Join(", ",paramNames), functionBody);
			}
			else
			{
				script = functionBody;
			}
			if( script != null )
			{
				this.getScriptingEngine(scriptLanguage).loadScript(functionName, script);
			}
			else
			{
				throw new Exception("Unknown scripting language '"+scriptLanguage+"'");
			}
		}

		/// <summary>
		/// Every block loaded this way gets the same fixed name.
		/// </summary>
		public void loadScript(string scriptLanguage, string scriptCode)
		{
			this.getScriptingEngine(scriptLanguage).loadScript("Anonymous Script Block", scriptCode);
		}

		/// <summary>
		/// Creates a new object in the specified script environment.
		/// </summary>
		public object createObject(string scriptLanguage, string factory)
		{
			return this.getScriptingEngine(scriptLanguage).createObject(factory);
		}

        public object invokeScriptFunction(string scriptLanguage, string functionName, object[] functionParams)
        {
			return this.getScriptingEngine(scriptLanguage).invokeScriptFunction(functionName, functionParams);
        }

        public void addGlobalNamedObject(string name, object globalObj)
        {
        }

		/// <summary>
		/// The language name is both the factory nickname and the only constructor argument; later
		/// calls reuse the cached environment.
		/// </summary>
		protected IScriptEnvironment getScriptingEngine(string scriptLanguage)
		{
			if( ! m_scriptEngines.Contains(scriptLanguage) )
			{
				IClassFactory fact = Application.currentApp.factories["ScriptLanguages"];
				m_scriptEngines[scriptLanguage]=fact.createFromNickName(scriptLanguage,new object[]{scriptLanguage});
			}
			
			return (IScriptEnvironment)m_scriptEngines[scriptLanguage];
		}
	}
}
