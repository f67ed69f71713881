/*
 * Turns each write or println call into a dictionary of level, message, time, machine, caller
 * flag, newline flag and, when available, application and user details, then hands it to
 * notifyObservers. Calls below the notify threshold build nothing. While the application is still
 * loading, each dictionary is also kept in a buffer; the first call made after loading has
 * finished empties that buffer once.
 */
using System;
using System.Runtime;

using Swaf.BizObj;
using Swaf.Container;


namespace Swaf.Logging {
  /// <summary>
  /// A Log class
  /// </summary>
  public class Log : BaseLog, ILog {
    // Construction
    public Log(string groupName, int defaultLevel, int notifyThreshold) : base(groupName) {
      m_defaultLevel = defaultLevel;
      m_notifyThreshold = notifyThreshold;
    }

    // Store accessors/mutators

    public bool LogCaller { get { return m_logCaller; } set { m_logCaller = value; } }

    public int NotifyThreshold { get { return m_notifyThreshold; } set { m_notifyThreshold = value; } }

    public int DefaultLevel { get { return m_defaultLevel; } set { m_defaultLevel = value; } }

    // ILog implementation

    /// <summary>
    /// Write logging information
    /// </summary>
    public void write(string info, params object[] changes) {
      // Formatting runs only when arguments are given, so a message such as "{x}" with no
      // arguments is passed through unchanged instead of failing in string.Format.
      notify(m_defaultLevel, (0 == changes.Length) ? info : string.Format(info, changes), false);
    }

    /// <summary>
    /// Write logging information for container
    /// </summary>
    public  void write(INameAddressSupport info) {
      notify(m_defaultLevel, info, false);
    }

    public void println(string info) {
      notify(m_defaultLevel, info, true);
    }

    public void println(INameAddressSupport info) {
      notify(m_defaultLevel, info, false);
    }

    public void println(string info, params object[] changes) {
      notify(m_defaultLevel, (0 == changes.Length) ? info : string.Format(info, changes), true);
    }

    public void println(int level, string info) {
      notify(level, info, true);
    }

    public void println(LoggingLevels level, string info) {
      notify((int) level, info, true);
    }
    
    public void println(int level, string info, params object[] changes) {
      notify(level, (0 == changes.Length) ? info : string.Format(info, changes), true);
    }

    public void println(int level, INameAddressSupport info) {
      notify(level, info, true);
    }

    public void println(LoggingLevels level, string info, params object[] changes) {
      notify((int) level, (0 == changes.Length) ? info : string.Format(info, changes), true);
    }

    public void println(LoggingLevels level, INameAddressSupport info) {
      notify((int) level, info, true);
    }

    // Private implementation

    protected void notify(int level, object message, bool newLine) {
      // A negative threshold turns all output off; with a threshold of 3, level 3 and above are
      // sent and level 2 is dropped.
      if (m_notifyThreshold >= 0 && m_notifyThreshold <= level) {
        System.Collections.IDictionary parms = new System.Collections.Hashtable();
        parms["level"] = level;
        // Only an exact string takes this path; with LogCaller on it is prefixed with the caller,
        // giving "(caller) message".
        if (message.GetType() == typeof(string)) 
          parms["message"] = (!m_logCaller) ? (string) message : string.Format("({0}) {1}", Cmn.getCaller(3), message); 
        else {
          try {
            // Non-business-object containers, and business objects that already have a caller
            // field, get the caller written into the passed container; the finally block stores
            // the message even when the cast or put throws.
            if (!(message is IBizObj) || (message is IBizObj && ((IBizObj) message).containsField("caller"))) {
              ((INameAddressSupport) message).put("caller", Cmn.getCaller(3)); // Alters input container with "caller" info
            }
          } finally {parms["message"]= message;}
        }
        parms["time"] = DateTime.Now;
        parms["logCaller"] = m_logCaller;
        parms["newLine"] = newLine;
        parms["isStartup"]= Application.IsLoading;
        parms["machineName"] = System.Environment.MachineName;

        IApplication app = Application.currentApp;
        // Application details are optional, so logging still works while the application or its
        // managers are absent.
        if (app != null) {// Shutdown may have been called
          if (app.resMgr != null) {
            parms["applicationId"] = app.resMgr.resolve("$ApplicationId$");
            parms["applicationName"] = app.resMgr.resolve("$ApplicationName$");
          }
          if (app.securityMgr != null && app.securityMgr.currentPrincipal != null) {
            parms["currentUser"] = app.securityMgr.currentPrincipal.userName;
          }
        }
        // Once loading is seen to be complete, the flag stays set and the buffer check is skipped
        // on every later call; each event still reaches observers below either way.
        if (!m_loadingComplete) {// Not all events affected by this time
          m_loadingComplete = !Application.IsLoading;
          if (m_loadingComplete)
            m_buffer.Clear(); // Do not send previous events
          else {
            // The lock covers only the add; the clear above runs without it.
            lock (m_buffer) {
              m_buffer.Add(parms);
            }
          }
        }
        notifyObservers(parms);
      }
    }

    protected int m_defaultLevel;
    protected bool m_loadingComplete = false;
  }
}
