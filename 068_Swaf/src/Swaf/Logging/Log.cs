/*
 * Logger that builds a dictionary for each message and hands it to observers through
 * notifyObservers. Every write and println overload ends in notify: overloads without a level use
 * DefaultLevel, and the write overloads pass newLine as false. notify drops entries below
 * NotifyThreshold. It records level, message, time, machine and, when available, application and
 * user details. It also keeps entries in m_buffer while the application is still loading.
 */
namespace Swaf.Logging
{

	///<summary>
	/// Allows for versatile logging across a application
	///</summary>
    public class Log : BaseLog, ILog, Swaf.ISubject
    {
        protected int m_defaultLevel;
        protected bool m_loadingComplete;

        public Log(string groupName, int defaultLevel, int notifyThreshold):
            base(groupName)
        {
            m_defaultLevel = defaultLevel;
            m_notifyThreshold = notifyThreshold;
        }

        public bool LogCaller
        {
            get { return m_logCaller; }
            set { m_logCaller = value; }
        }

        public int NotifyThreshold
        {
            get { return m_notifyThreshold; }
            set { m_notifyThreshold = value; }
        }
        
        public int DefaultLevel
        {
            get { return m_defaultLevel; }
            set { m_defaultLevel = value; }
        }
        
        public void write(string info, params object[] changes)
        {
            // Formatting happens only when arguments are given, so a message without them is sent
            // as is, even if it contains braces.
            notify(m_defaultLevel, changes.Length == 0? info: string.Format(info,changes), false);
        }

        public void write(Swaf.Container.INameAddressSupport info){
            notify(m_defaultLevel, info, false);
        }

        public void println(string info)
        {
            notify(m_defaultLevel, info, true);
        }

        public void println(Swaf.Container.INameAddressSupport info)
        {
            notify(m_defaultLevel, info, false);
        }


        public void println(string info, params object[] changes)
        {
            notify(m_defaultLevel, changes.Length == 0 ? info : string.Format(info, changes), true);
        }

        public void println(int level, string info)
        {
            notify(level, info, true);
        }

        public void println(Swaf.Logging.LoggingLevels level, string info)
        {
            notify((int)level, info, true);
        }


        public void println(int level, string info, params object[] changes)
        {
            notify(level, changes.Length == 0 ? info : string.Format(info, changes), true);
        }

        public void println(int level, Swaf.Container.INameAddressSupport info)
        {
            notify(level, info, true);
        }

        public void println(Swaf.Logging.LoggingLevels level, string info, params object[] changes)
        {
            notify((int)level, changes.Length==0? info: string.Format(info,changes), true);
        }

        public void println(Swaf.Logging.LoggingLevels level, Swaf.Container.INameAddressSupport info)
        {
            notify((int)level, info, true);
        }

        protected void notify(int level, object message, bool newLine)
        {
            // A negative threshold silences the log; otherwise the level must reach the threshold.
            // Example: threshold 3 drops level 2 and sends levels 3 and 5.
            if (m_notifyThreshold<0 || m_notifyThreshold > level)
                return;
            System.Collections.IDictionary t = new System.Collections.Hashtable();
            t["level"] = level;
            // Only strings get the "(caller) message" prefix when LogCaller is set; other messages
            // carry the caller as a field instead.
            if (message.GetType() == typeof(string))
                t["message"] = m_logCaller?
                    string.Format("({0}) {1}", Swaf.Cmn.getCaller(3), message):
                    message;
            else
            {
                try
                {
                    // The caller field is put on every non-string message except an IBizObj
                    // without a "caller" field. If the cast or put throws, finally still stores
                    // the message in t, but the exception leaves notify and no observer is told.
                    if (!(message is Swaf.BizObj.IBizObj) || ((message is Swaf.BizObj.IBizObj)
                        && ((Swaf.BizObj.IBizObj)message).containsField("caller")))
                        ((Swaf.Container.INameAddressSupport)message).put("caller", Swaf.Cmn.getCaller(3));
                }
                finally
                {
                    t["message"] = message;
                }
            }
            t["time"] = System.DateTime.Now;
            t["logCaller"] = m_logCaller;
            t["newLine"] = newLine;
            t["isStartup"] = Swaf.Application.IsLoading;
            t["machineName"] = System.Environment.MachineName;
            Swaf.IApplication app = Swaf.Application.currentApp;
            // The application may not exist yet, so application and user details are added only
            // when their objects are present.
            if (app != null)
            {
                if (app.resMgr != null)
                {
                    t["applicationId"] = app.resMgr.resolve("$ApplicationId$");
                    t["applicationName"] = app.resMgr.resolve("$ApplicationName$");
                }
                if (app.securityMgr != null && app.securityMgr.currentPrincipal != null)
                    t["currentUser"] = app.securityMgr.currentPrincipal.userName;
            }

            // Until loading ends, each entry is also kept in m_buffer under a lock. The first call
            // that finds loading over clears the buffer and sets the flag, so later calls skip
            // this block. The entry is passed to observers in both cases.
            if (!m_loadingComplete)
            {
                m_loadingComplete = !Swaf.Application.IsLoading;
                if (m_loadingComplete)
                    m_buffer.Clear();
                else
                    lock(m_buffer)
                        m_buffer.Add(t);
            }

            notifyObservers(t);
        }
   }
}
