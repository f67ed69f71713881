using System;

using Alronex.Container;
using Alronex.Logging;

namespace Alronex.Config
{
	public class XmlPath 
	{
        public XmlPath()
        {
        }

		/// <summary>
		/// This place corresponds to the directory structure under
		/// Features directory in Alronex Repository.
		/// </summary>
		public static String[] Paths = { "Features", "BaseFeatures", "BaseApplication" };
		
	}
}
