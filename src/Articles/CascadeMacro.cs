using System;
using System.Collections;
using Swaf;
using Swaf.Resource;

namespace Articles
{
	/// <summary>
	/// "$Cascade(a,b,...)$": the first of its comma-separated parameters that is not empty, or an
	/// empty string. Links use it to prefer an article's readMoreJump over its own page:
	/// "$Cascade($readMoreJump$,$CmpSetting(sitePath)$/articles/$uniqueId$.aspx)$".
	/// </summary>
	public class CascadeMacro : IMacro
	{
		public CascadeMacro(string regname)
		{
		}

		public string calcValue(string macroName, string macroParams, IDictionary workset)
		{
			if (macroParams != null)
				foreach (string param in macroParams.Split(','))
					if (!Cmn.IsEmpty(param))
						return param;
			return "";
		}
	}
}
