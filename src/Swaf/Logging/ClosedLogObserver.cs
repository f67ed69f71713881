/*
 * A log observer that accepts entries and discards them, writing nothing. Its constructors only
 * pass the logCaller flag to BaseLogObserver.
 */
using Swaf.Container;
using Swaf.Logging;

namespace Swaf.Logging
{

	/// <summary>
	/// Description of ClosedLogObserver.
	/// </summary>
	public class ClosedLogObserver : BaseLogObserver
	{
		public ClosedLogObserver():base()
		{
		}
		public ClosedLogObserver(bool logCaller):base(logCaller)
		{
		}
		public void writeEntry (System.Collections.IDictionary info)
		{
			// do nothing
		}
	}
}
