using System;
using System.Collections;
using System.Text;

namespace Swaf.Resource
{
	/// <summary>
	/// Implements a macro for depth-specific cascading resource names.
	/// It first resolves the resource named by the macro parameters followed
	/// by the "Depth" value of the workset, and falls back to the resource
	/// named by the macro parameters alone.
	/// </summary>
	public class DepthCascadeMacro : IMacro
	{
		public DepthCascadeMacro(string regname)
		{
		}

		public string calcValue(string macroName, string macroParams, IDictionary workset)
		{			
			// With macroParams "Menu" and Depth 2, this builds "$Menu2$". A missing Depth appends
			// nothing, giving "$Menu$".
			string partName = new StringBuilder(50).Append("$").
													Append(macroParams).
													Append(workset["Depth"]).
													Append("$").
													ToString();
			string result = Application.currentApp.resMgr.resolve(partName, workset);
			
			// The resource manager returns the name unchanged when it cannot resolve it. That is
			// the signal to retry without the depth suffix.
			if (result.CompareTo(partName) == 0)
				// ok, fall-back plan. Instead, lets just go up
				result = Application.currentApp.resMgr.resolve(new StringBuilder(50).Append("$").Append(macroParams).Append("$").ToString(), workset);
			
			return result;
		}
	}
}
