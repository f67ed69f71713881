/*
 * A single script engine: load named scripts, create objects by factory, and call or check for
 * script functions by name.
 */
namespace Swaf.Script
{
	public interface IScriptEnvironment
	{
		void completeInitialization();
		void loadScript(string name, string script);
		object createObject(string factory);
		object invokeScriptFunction(string functionName, params object[] functionParams);
		bool isScriptFunctionDefined(string functionName);
	}
}
