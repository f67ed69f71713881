/*
 * Log observer that records each entry by putting it into application data at "Data." plus the
 * name resolved from "$LoggingDar$". init resolves that name from the current application and
 * writes a begin-session line, and shutDown writes an end-session line, both through writeEntry.
 * writeEntry works on a copy of the entry and adds a date when none is given. A message that
 * supports name addressing is stored in a NameAddressStack together with the remaining fields; any
 * other entry is stored as a FlexiMap.
 */
namespace Swaf.Logging
{

    public class DarLogObserver : BaseLogObserver
    {
        private Swaf.IApplication m_app;
        private string m_logDarName;

        public DarLogObserver()
        {
            init();
        }

        public DarLogObserver(bool logCaller)
            : base(logCaller)
        {
            init();
        }

        private void init()
        {
            m_app = Swaf.Application.currentApp;
            m_logDarName = m_app.resMgr.resolve("$LoggingDar$");
            writeToDar(string.Format("************* Begin Logging Session ***************"));
        }

        public void shutDown(Swaf.IApplication app)
        {
            writeToDar(string.Format("************* End Logging Session ***************"));
        }

        public void writeEntry(System.Collections.IDictionary info)
        {

            try
            {
                //turn off any error logging
                Swaf.BaseException.suppressLogging(true);
                // Copying keeps the caller's dictionary free of the added date and the removed
                // message.
                info = new System.Collections.Hashtable(info);
                if (!info.Contains("date"))
                    info.Add("date", currentDateTime());

                if (info["message"] is Swaf.Container.INameAddressSupport)
                {
                    Swaf.Container.INameAddressSupport message = (Swaf.Container.INameAddressSupport)info["message"];
                    Swaf.Container.NameAddressStack s =
                        new Swaf.Container.NameAddressStack(new Swaf.Container.INameAddressSupport[1]{
                            message});
                    // The message leaves the copied fields so it is held only in the stack's first
                    // slot, and the other fields are pushed after it as a FlexiMap.
                    info.Remove("message");
                    s.push(new Swaf.Container.FlexiMap(info));
                    try
                    {
                        ((Swaf.Container.INameAddressSupport)m_app.appData).put("Data." + m_logDarName, s);
                    }
                    catch (System.Exception ex)
                    {
                        // Failures in this branch are written to the Windows event log and not
                        // rethrown; the else branch below has no such catch.
                        System.Diagnostics.EventLog.WriteEntry("Swaf.Logging.DarLogObserver", string.Format("Error executing logging dar '{0}'.  Error was: {1}", m_logDarName, ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                    }
                }
                else
                {
                    Swaf.Container.FlexiMap o = new Swaf.Container.FlexiMap(info);
                    ((Swaf.Container.INameAddressSupport)m_app.appData).put("Data." + m_logDarName, o);
                }
            }
            finally
            {
                // Logging is re-enabled even when the put throws.
                Swaf.BaseException.suppressLogging(false);
            }
        }

        private string currentDateTime()
        {
            // Month, day and four-digit year, then a 12-hour time with seven fractional-second
            // digits and the AM/PM designator.
            return System.DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss:fffffff tt");
        }

        private void writeToDar(string message)
        {
            System.Collections.IDictionary args = new System.Collections.Hashtable();
            args.Add("message", message);
            args.Add("date", currentDateTime());
            writeEntry(args);
        }

    }

}
