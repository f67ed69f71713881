/*
 * Writes log entries to the .NET debug output. Each entry needs a boolean "newLine" and a
 * "message". INameAddressSupport messages are written as their Xml, and other messages through
 * ToString.
 */
using System.Collections;
using System.Diagnostics;
using System.Web;
using Swaf.Container;

namespace Swaf.Logging
{
  public class DebugLogObserver : BaseLogObserver
  {
    public DebugLogObserver()
    {
    }

    public DebugLogObserver(bool logCaller):base(logCaller)
    {
    }

    public void writeEntry(IDictionary info)
    {
        // Unboxing throws if the key is missing or does not hold a bool.
        bool newLine = (bool)info["newLine"];
        string s  = "";
        if ( info["message"] is INameAddressSupport )
            s = ((INameAddressSupport)info["message"]).Xml;
        else
            s = info["message"].ToString() ;

        if (newLine)
        {
            System.Diagnostics.Debug.WriteLine(s);
        }
        else
        {
            System.Diagnostics.Debug.Write(s);
        }
    }

 
  }
}
