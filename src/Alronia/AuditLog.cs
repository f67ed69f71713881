/*
 * Builds AuditInfo and LogInfo business objects from call arguments and hands them to the
 * application's audit and log writers. Any exception raised while building or writing either
 * record is caught and passed to createSystemEventLog. That method formats the exception chain,
 * writes it to the operating system event log, then tries once to record it again through log,
 * with a per-thread flag stopping recursion when logging itself keeps failing.
 */
using System;
using System.Text;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using System.Diagnostics;

namespace Alronia
{
  ///<summary>Audit and log routines, writing AuditInfo and LogInfo records and falling back to the system event log on errors.</summary>
  public static class AuditLog 
  {
    public static IApplication app = Application.currentApp;   
    /// <summary>
    /// Each thread has its own flag, so a failure being reported on one thread does not suppress
    /// reporting on another.
    /// </summary>
    [ThreadStatic]
    private static bool inSystemEventLog;
    /// <summary>
    /// The subjectId argument is stored in AccountId, and a null subSystem is replaced by the
    /// SubSystem macro from the resource manager.
    /// </summary>
    public static void audit(int level, string eventId, string appId, string data1, string data2, decimal clientId,decimal subjectId,decimal userAccountId, string subSystem)
    {
      try
      {
        IBizObj log = app.bizObjMgr.create(@"AuditInfo");
        log["eventId"] =  eventId;
        log["time"] = DateTime.Now.ToUniversalTime();
        log["data1"] = data1;
        log["data2"] = data2;
        log["ApplicationId"] = appId;
        log["ClientId"] = clientId;
        log["AccountId"] = subjectId;
        log["UserAccountId"] = userAccountId;
        log["Level"] = level;
        log["SubSystem"] =  subSystem != null ? subSystem : app.resMgr.getMacro(@"SubSystem");
        log["SessionId"] = app.sessionId;
        app.Audit.write(log);
      }
      catch (Exception ex)
      {
        createSystemEventLog(ex);
      }
    }
    /// <summary>
    /// Null method, serverName and subSystem get fixed placeholder values, while the rule fields
    /// stay null when their arguments are null.
    /// </summary>
    public static void log(int level,  string appId, string message, string method, string ruleName, string parameters, string result, string serverName, string subSystem, decimal clientId,decimal userAccountId,decimal subjectId)
    {
      try
      {
        IBizObj log = app.bizObjMgr.create(@"LogInfo");
        log["Level"] = level;
        log["Message"] = message;
        log["Method"] = method != null ? method : "METHODNOTFOUND!";
        log["ApplicationId"] = appId;
        log["ApplicationPageId"] = null;
        log["SessionId"] = app.sessionId;
        log["ClientId"] = clientId;
        log["AccountId"] = subjectId;
        log["UserAccountId"] = userAccountId;
        log["RuleName"] = ruleName != null ? ruleName : null;
        log["RuleParameters"] = parameters != null ? parameters : null;
        log["RuleResults"] = result != null ? result : null;
        log["ServerName"] = serverName != null ? serverName : @"SYRINXDEVSERVER";
        log["SubSystem"] = subSystem != null ? subSystem : @"SAXWEB";
        app.Log.println(level, log);
      }
      catch (Exception ex)
      {
        createSystemEventLog(ex);
      }
    }
    public static void createSystemEventLog(Exception ex)
    {
      createSystemEventLog(ex, "NoMethodSpecified");
    }
    public static void createSystemEventLog(Exception ex, string methodName)
    {
      string errMsg = processErrorMessage(ex);
      // The entry is written before the flag check, so every failure still reaches the system
      // event log, including one raised by the nested log call below.
      new EventLog("SAX") { Source = "SAX" }.WriteEntry(errMsg, EventLogEntryType.Error);
      if (inSystemEventLog)
        return;
      // If log fails, it calls back into this method, and the set flag makes that nested call
      // return instead of looping. The finally block clears the flag even when log throws.
      inSystemEventLog = true;
      try
      {
        log(100, "SAX", errMsg, methodName, null, null, null, null, null, 0, 0, 0);
      }
      finally
      {
        inSystemEventLog = false;
      }
    }
    public static string processErrorMessage(Exception ex)
    {
      StringBuilder bld = new StringBuilder();
      int exceptionNumber = 0;
      if (ex != null)
      {
        while (ex != null)
        {
          // The outer exception gets the critical header, the first inner one gets the hierarchy
          // header, and every deeper one gets the next-inner header. A null exception yields an
          // empty string.
          bld.Append(++exceptionNumber == 1 ? @"Critical Exception Details: " : exceptionNumber == 2 ? @"Inner Exception Hierarchy: " : @"Next InnerException:");
          bld.Append("\n");
          bld.Append(ex.ToString());
          bld.Append("\n");
          ex = ex.InnerException;
        }
      }
      return bld.ToString();
    }
    private static object calcId(decimal value)
    {
      if (value <= 0)
        return null;
      else
        return value;
    }
  }
}
