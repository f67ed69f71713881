/*
 * Keeps one script environment per language name, created on first use from the "ScriptLanguages"
 * factory. Every operation forwards to that environment. Scripts from a URI are fetched once per
 * location, and defineFunction wraps a body in JScript or VBScript function syntax before loading
 * it. completeInitialization reaches only the engines created so far.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;

namespace Swaf.Script
{
  public class ScriptManager : IScriptManager
  {
    protected IDictionary m_loadedScripts;
    protected IDictionary m_scriptEngines;
      
    public ScriptManager()
    {
      m_loadedScripts = new Hashtable();
      m_scriptEngines = new Hashtable();
    }
    
    
    public void completeInitialization() 
    {
      foreach(IScriptEnvironment env in m_scriptEngines.Values)
        env.completeInitialization();
    }
    
    public void loadScript(string scriptLanguage, System.Uri scriptLocation)
    {
      // Locations are remembered only after a successful read, so a failed fetch is tried again on
      // the next call.
      if(!m_loadedScripts.Contains(scriptLocation))
      {
        WebRequest wr = WebRequest.Create(scriptLocation);
        string contents = null;
        // Any fetch or read failure is swallowed and leaves contents null, which is logged at
        // level -1 below.
        try
        {
          StreamReader sr = new StreamReader(wr.GetResponse().GetResponseStream());
          contents = sr.ReadToEnd();
          sr.Close();
        }
        catch(Exception ex)
        {
        }
        if(contents != null)
        {
          m_loadedScripts[scriptLocation] = scriptLocation;
          getScriptingEngine(scriptLanguage).loadScript(scriptLocation.ToString(), contents);
        }
      
        else
          Application.currentApp.Log.println(-1, 
                          "Couldnt read contents from " + scriptLocation.AbsoluteUri);
      }
    }
    
    public void defineFunction(string scriptLanguage, string functionName, string[] paramNames, string functionBody)
    {
      string scriptText = null;
      
      // Example: name "add", parameters "a" and "b", body "return a+b;" gives "function
      // add(a,b)\n{ return a+b; }\n"; the doubled braces in the format string produce literal
      // braces.
      if(string.Compare(scriptLanguage, "jscript", true) == 0 ||
         string.Compare(scriptLanguage, "jscript.net", true) == 0)
        scriptText = string.Format("function {0}({1})\n{{ {2} }}\n", functionName, String.Join(",", paramNames), functionBody);
      else if(string.Compare(scriptLanguage, "vbscript", true) == 0)
        scriptText = string.Format("function {0}({1})\n{2}\n{0}=retval\nend function\n", functionName, String.Join(", ", paramNames), functionBody);
      else
        scriptText = functionBody;
      
      // Other languages get the body unchanged, so this throw happens only when that body is null.
      if(scriptText != null)
        getScriptingEngine(scriptLanguage).loadScript(functionName, scriptText);
      else
        throw new Exception("Unknown scripting language '" + scriptLanguage + "'");
    }
    
    public void loadScript(string scriptLanguage, string scriptCode)
    {
      getScriptingEngine(scriptLanguage).loadScript("Anonymous Script Block", scriptCode);
    }
    
    public object createObject(string scriptLanguage, string factory)
    {
      return getScriptingEngine(scriptLanguage).createObject(factory);
    }
    
    public object invokeScriptFunction(string scriptLanguage, string functionName, object[] functionParams)
    {
      return getScriptingEngine(scriptLanguage).invokeScriptFunction(functionName, functionParams);
    }
    
    public bool isScriptFunctionDefined(string scriptLanguage, string functionName)
    {
      return getScriptingEngine(scriptLanguage).isScriptFunctionDefined(functionName);
    }
    
    public void addGlobalNamedObject(string name, object globalObj)
    {
    }
    
    protected IScriptEnvironment getScriptingEngine(string scriptLanguage)
    {
      // Keys are case-sensitive here, so "JScript" and "jscript" create separate engines, even
      // though defineFunction compares language names ignoring case.
      if(!m_scriptEngines.Contains(scriptLanguage))
      {
        IClassFactory factory = Application.currentApp.factories["ScriptLanguages"];
        m_scriptEngines[scriptLanguage] = factory.createFromNickName(scriptLanguage, scriptLanguage);
      }
      return (IScriptEnvironment) m_scriptEngines[scriptLanguage];
    }
  } //class ScriptManager
} //namespace
