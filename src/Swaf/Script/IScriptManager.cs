/*
 * Multi-language script front end. Every call except completeInitialization and
 * addGlobalNamedObject names the script language. These calls load code from a URI or a string,
 * define functions, create objects or invoke functions.
 */
using System;
using Swaf.BizRule;

namespace Swaf.Script
{
	public interface IScriptManager
	{
		void completeInitialization();
		void loadScript(string scriptLanguage, Uri scriptLocation);
		void defineFunction(string scriptLanguage, string functionName, string[] paramNames, string functionBody);
		void loadScript(string scriptLanguage, string scriptCode);
		object createObject(string scriptLanguage, string factory);
		object invokeScriptFunction(string scriptLanguage, string functionName, object[] functionParams);
		void addGlobalNamedObject(string name, object globalObj);
	}
}
