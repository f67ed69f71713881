/*
 * Logs entries by putting them into application data under "Data." plus the name resolved from
 * $LoggingDar$. A session start marker is written on construction and an end marker on shutDown.
 * Exception logging is switched off for the length of each write and switched back on in a finally
 * block.
 */
using System;
using System.Collections;
using Swaf.Container;

namespace Swaf.Logging
{
  public class DarLogObserver : BaseLogObserver
  {
    private IApplication m_app;
    private string m_logDarName;

    public DarLogObserver() 
    {
      init();
    }
    public DarLogObserver(bool logCaller) : base(logCaller)
    {
        init();
    }
    private void init()
    {
      m_app = Application.currentApp;
      m_logDarName = m_app.resMgr.resolve("$LoggingDar$");
      writeToDar(string.Format("************* Begin Logging Session ***************"));
    }
    public void shutDown(IApplication app) { writeToDar(string.Format("************* End Logging Session ***************")); }
    public void writeEntry(IDictionary info) 
    {
      try
      {
        BaseException.suppressLogging(true);
        // The entry is copied first, so the "date" key and the removed "message" do not change
        // the caller's dictionary that other observers receive too.
        info = new Hashtable(info);
        if(!info.Contains("date")) info.Add("date", currentDateTime());
        // A business-object message goes onto a stack with the remaining entry fields pushed above
        // it, and a failed put goes to the Windows event log instead of being rethrown. A plain
        // entry's put failure reaches the caller.
        if (info["message"] is INameAddressSupport)
        {
            INameAddressSupport bizobj = (INameAddressSupport)info["message"];
            NameAddressStack stack = new NameAddressStack(bizobj);
            info.Remove("message");
            stack.push(new FlexiMap(info));
            try
            {
                ((INameAddressSupport)m_app.appData).put("Data." + m_logDarName, stack);
            }
            catch (Exception ex)
            {
                //Can't write to the log in here because we are doing that already.
                System.Diagnostics.EventLog.WriteEntry("Swaf.Logging.DarLogObserver", String.Format("Error executing logging dar '{0}'.  Error was: {1}", 
                    m_logDarName, ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
            }

        }
        else
        {
            FlexiMap fm = new FlexiMap(info);
        ((INameAddressSupport)m_app.appData).put("Data." + m_logDarName, fm);
        }
      
      }
      finally
      {
      BaseException.suppressLogging(false);
      }
    }
    /// <summary>
    /// Month/day/year with a 12-hour clock, seven fractional-second digits and an AM/PM marker.
    /// </summary>
    private string currentDateTime()  { return DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss:fffffff tt"); }
    private void writeToDar(string message)
    {
      IDictionary further_info = new Hashtable();
      further_info.Add("message", message);
      further_info.Add("date", currentDateTime());
      writeEntry(further_info);
    }
  } //class DarLogObserver

} //namespace
