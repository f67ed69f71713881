/*
 * Implements a macro that turns its parameter text into a localized message through the
 * application's global resource manager.
 */
using System.Collections;
using Swaf;
using Swaf.Resource;

namespace Localization
{
	public class LocalizeMacroFunction : IMacro
	{
		public string	calcValue( string macroName, string macroParams, IDictionary workset )
		{
			IResourceManager resMgr = Application.globalApp.resMgr;
			// The parameters are resolved first, so the lookup key is the expanded text rather
			// than the raw parameter string.
			macroParams = resMgr.resolve( macroParams );
			return resMgr.getMessage( macroParams, string.Empty );
		}

		public LocalizeMacroFunction(string registeredName)
		{
		}
	}
}
