/*
 * A log observer whose writeEntry reads the newLine flag and the message from an entry dictionary.
 * It turns the message into text only locally.
 */
using System.Collections;

using Swaf;
using Swaf.Container;

namespace Swaf.Logging
{
	public class DebugLogObserver : BaseLogObserver
	{
        public DebugLogObserver() {} 

        public DebugLogObserver (bool logCaller)
            :base(logCaller) {} 

        public void writeEntry (IDictionary info)
        {

		    // The "newLine" entry must hold a boxed bool; if it is missing or of another type, the
		    // cast throws.
		    bool newLine=(bool)info["newLine"];

		    if(info["message"].GetType()==typeof(INameAddressSupport))
		    {
				string xml=((INameAddressSupport) info["message"]).Xml;
			}
			else
			{
				string xml=info["message"].ToString();
			}
		}

	}
}
