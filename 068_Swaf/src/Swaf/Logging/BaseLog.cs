using System.Collections;
using Swaf.Call;

namespace Swaf.Logging{///<summary>
/// Base implementation of a log. 
///
/// The basic observer mechanism is implemented here: on a write, notify observers with the info.
///  Observers are managed here.
/// </summary>
public class BaseLog
{
    protected IList m_observers;
    private ICallbackQueue m_callbackQueue;
    protected bool m_logCaller = false;
    
    /// <summary>
    /// Entries are replayed to every observer added later. Nothing shown ever adds to or empties
    /// this list.
    /// </summary>
    protected IList m_buffer = new ArrayList();  // buffer of logged info until log is ready to be created
    protected int m_notifyThreshold = 1;
    
    /// <param name="groupName">
    /// The name for the group to which this log belongs. Used to name the callback queue.
    /// </param>
    public BaseLog(string groupName)
    {
        m_callbackQueue = new ThreadedCallbackQueue(groupName);
        m_observers = new ArrayList();
    }

    public IList Observers
    { 
        get { return m_observers; }
    }

    public void addObserver(ICall observer)
    {
        addObserver(observer,  m_notifyThreshold, true);
    }

    public void addObserver(ICall observer, int notifyThreshold, bool allowStartupLogging)
    {
        ICall logger = new LogCall(observer, notifyThreshold, allowStartupLogging);
        lock(m_observers)
        {
            m_observers.Add(logger);
        }
        if(m_buffer.Count > 0)
        {
            foreach(IDictionary info in m_buffer)
            {
                int level = (int)info["level"];
                // Replay filters on the log's threshold, not the notifyThreshold passed for this
                // observer. A negative threshold replays nothing.
                if(m_notifyThreshold >= 0 && m_notifyThreshold <= level)
                {
                    m_callbackQueue.enqueueCall(logger, info);
                }
            }
        }   
    }

    /// <summary>
    /// This is a queued call, it just sticks the work on a queue of things to do in another thread.
    ///
    ///  A ThreadedCallbackQueue instance manages the notification of observers.
    /// </summary>
    protected virtual void notifyObservers(IDictionary info)
    {
        // The lock keeps the observer list from changing while calls are being queued. The
        // observers run later on the queue's thread.
        lock(m_observers)
        {
            foreach(ICall call in m_observers)
            {
                m_callbackQueue.enqueueCall(call, info);
            }
        }
    }    
}
}
