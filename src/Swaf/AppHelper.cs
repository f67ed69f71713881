/*
 * Creates the application, normally or in browse mode, passing the config file and both arguments
 * through unchanged.
 */
using System;

namespace Swaf
{
	public class AppHelper : MarshalByRefObject
	{
		public IApplication App;
		
		public AppHelper(string configFile, string p1, string p2, bool inBrowseMode)
		{
			if (!inBrowseMode)
			{
				App = Application.create(configFile, p1, p2);
			}
			else
			{
				App = Application.createInBrowseMode(configFile, p1, p2);
			}
		}
	}
}
