/*
 * BaseLog keeps observer calls, each wrapped in a LogCall, and hands every notification to a
 * threaded callback queue, so observers run off the caller's thread. A newly added observer is
 * immediately queued any messages already in the buffer. Audit turns its input into an AuditInfo
 * business object and builds an entry dictionary from it. It then calls each observer
 * synchronously, wrapping any failure in AuditException.
 */
using System;
using System.Collections;
using Swaf.Call;
using Swaf.Container;
using Swaf.Security;

namespace Swaf.Logging
{
  public class BaseLog
  {
    private ICallbackQueue m_callbackQueue;
    protected IList m_observers;
    protected IList m_buffer = new ArrayList();
    
    /// <summary>
    /// The default threshold used by the one-argument addObserver and by buffer replay.
    /// </summary>
    protected int m_notifyThreshold = 1;
    protected bool m_logCaller = false;
    public BaseLog(string groupName) 
    {
        m_callbackQueue = new ThreadedCallbackQueue(groupName);
        m_observers = new ArrayList();
    }
    

    public IList Observers { get { return m_observers; } }

    public void addObserver(ICall observer)
    {
      addObserver(observer, m_notifyThreshold, true);
    }
    
    public void addObserver(ICall observer, int notifyThreshold, bool allowStartupLogging)
    {
      ICall logCall = new LogCall(observer, notifyThreshold, allowStartupLogging);
      
      // The same lock guards the loop in notifyObservers, so an observer is never added to the
      // list while it is being walked.
      lock(m_observers)
      {
        m_observers.Add(logCall);
      }
      
      /// If we have a buffer with messages in it, lets go ahead and print those out right here.
      if(m_buffer.Count > 0)
      {
        int bufferedMsgLevel;
        
        foreach(IDictionary buffInfo in m_buffer)
        {
          bufferedMsgLevel = (int) buffInfo["level"];
          // Buffered messages are filtered by the log's own threshold, not the one passed in. With
          // 1, a level-0 entry is skipped and levels 1 and up are queued; a negative threshold
          // replays nothing.
          if(m_notifyThreshold >= 0 && m_notifyThreshold <= bufferedMsgLevel)
          {
            m_callbackQueue.enqueueCall(logCall, new object[]{buffInfo});
          }
        }
      }
    }
    
    protected virtual void notifyObservers(IDictionary info)
    {
      lock(m_observers)
      {
        foreach(ICall observer in m_observers)
        {
          // Only queues the call, so this returns before observers have finished.
          m_callbackQueue.enqueueCall(observer, new object[]{info});
        }
      }
    }
  } //class BaseLog
  
  public class Audit : BaseLog, IAudit, ISubject
  {
    public Audit(string groupName) : base(groupName) {}
    
    public void write(INameAddressSupport map)
    {
      Swaf.BizObj.IBizObj auditBizObj = null;
        // An AuditInfo object is used as given; only a missing id or time is filled in, which
        // changes the caller's object.
        if( map is Swaf.BizObj.IBizObj && ((Swaf.BizObj.IBizObj)map).type.Name == "AuditInfo")
        {
            auditBizObj = map as Swaf.BizObj.IBizObj;
            if (! auditBizObj.isFieldSet("id"))
            {
                auditBizObj.put("id", Guid.NewGuid().ToString());
            }
            if (!auditBizObj.isFieldSet("time"))
            {
                auditBizObj.put("time", DateTime.Now);
            }
        }
        else
        {
        
            // Any other map is copied into a new AuditInfo. A missing or empty id gets a new GUID,
            // a missing eventId becomes an empty string, and a missing time becomes now.
            auditBizObj = Application.currentApp.bizObjMgr.create("AuditInfo");
            string id = String.Empty;
            if (map.containsField("id"))
            {
                id = map.get("id") as string;
            }
            if (id == null || id == String.Empty)
            {
                id = Guid.NewGuid().ToString();
            }
            auditBizObj.put("id",id);
            auditBizObj.put("eventId", map.containsField("eventId") ? map.get("eventId") : String.Empty);
            auditBizObj.put("time", map.containsField("time") ? map.get("time") : DateTime.Now);
            auditBizObj.put("data1", map.containsField("data1") ? map.get("data1") : null);
            auditBizObj.put("data2", map.containsField("data2") ? map.get("data2") : null);
        }
      // The entry carries the business object under "message" and a fixed level of 1.
      IDictionary auditInfo = new System.Collections.Hashtable();
      auditInfo["eventId"] = auditBizObj.get("eventId");
      auditInfo["time"] = auditBizObj.get("time");
      auditInfo["data1"] = auditBizObj.get("data1");
      auditInfo["data2"] = auditBizObj.get("data2");
      auditInfo["message"] = auditBizObj;
      auditInfo["newLine"] = true;
      auditInfo["isStartup"] = false;
      auditInfo["level"] = 1;
      auditInfo["machineName"] = System.Environment.MachineName;
      IApplication app = Application.currentApp;
      // The application id, name and current user are added only when the application, resource
      // manager or principal exist; otherwise those keys are absent.
      if (app != null)
      {
          if (app.resMgr != null)
          {
              auditInfo["applicationId"] = app.resMgr.resolve("$ApplicationId$");
              auditInfo["applicationName"] = app.resMgr.resolve("$ApplicationName$");
          }
          if (app.securityMgr != null && app.securityMgr.currentPrincipal != null)
          {   
              auditInfo["currentUser"] = app.securityMgr.currentPrincipal.userName;
          }
      }
      notifyObservers(auditInfo);
    }

    public void write(string eventId, object data1, object data2)
    {
      Swaf.BizObj.IBizObj auditInfo = Application.currentApp.bizObjMgr.create("AuditInfo");
      auditInfo.put("id", Guid.NewGuid().ToString());
      auditInfo.put("eventId", eventId);
      auditInfo.put("time", DateTime.Now);
      auditInfo.put("data1", data1);
      auditInfo.put("data2", data2);
      // As an AuditInfo object it takes the first branch of write(map), so the id and time set
      // here are kept.
      write(auditInfo);
    }
    
    protected override void notifyObservers(IDictionary info)
    {
      lock(m_observers)
      {
        foreach(ICall observer in m_observers)
        {
          try
          {
              if (info != null)
              {
                  // Observers are called on this thread; the first one that throws ends the loop,
                  // so later observers are not called for this entry.
                  observer.call(info);
              }
              else
              {
                  observer.call();
              }
          }
          catch(Exception ex)
          {
            throw new AuditException(string.Format("Unable to notify audit observer {0}", observer.Method), ex);
          }
        }
      }
    }
  }
  
  [Serializable]
  public class AuditException : BaseException
  {
    public AuditException() : base() {}
    public AuditException(string message) : base(message) {}
    public AuditException(string message, Exception innerException) : base(message, innerException) {}
    public AuditException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
  }
} //namespace
