/*
 * Computes a macro's string value from its name, parameters and a workset dictionary.
 */
using System;
using System.Collections;

namespace Swaf.Resource
{
	public interface IMacro
	{
		string calcValue(String macroName, String macroParams, IDictionary workset);
	}
}
