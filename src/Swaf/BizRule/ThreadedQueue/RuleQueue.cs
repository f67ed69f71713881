/*
 * Runs queued business rules on a pool of worker threads. A caller enqueues a rule call into a
 * rule group, and the group's top-level request (a BaseInitialRequest) holds the rule list. A
 * request that can use more threads is registered in a shared waiting list. A counting semaphore
 * is set to the total number of threads those requests can use. Idle workers acquire the semaphore
 * and pull work from the waiting list, while a worker already bound to a request dequeues from it
 * directly. A thread data slot tells each call whether it runs on a worker, which decides whether
 * a new rule joins the worker's current group or starts a new top-level request.
 */
using System;
using System.Xml;
using System.Threading;
using System.Collections;

using Swaf;
using Swaf.Call;
using Swaf.Container;

namespace Swaf.BizRule.ThreadedQueue {
  public class RuleQueue : IRuleQueue {
    #region construct
    /// <summary>
    /// Only an element named QueueParams configures the queue. With any other name no fields are
    /// set and m_stopped keeps its initial true, so every enqueue throws.
    /// </summary>
    public RuleQueue( XmlElement initInfo ) {
      if( initInfo.Name == "QueueParams" ) {
          // Both thread limits are required and must parse as integers; m_maxThreads sizes the
          // worker pool that manageWorkers builds below.
          m_minThreads = int.Parse(initInfo.GetAttribute("minThreads"));
          m_maxThreads = int.Parse(initInfo.GetAttribute("maxThreads"));
          XmlAttribute att;
          // An unparsable comApartmentType is swallowed, leaving the workers' apartment state at
          // Unknown; the value is matched case-insensitively.
          try {
              att = initInfo.GetAttributeNode("comApartmentType");
              if (att != null)
                  m_workerApartmentState = (ApartmentState)Enum.Parse(typeof(ApartmentState), att.Value, true);
          } catch (Exception) {
          }
          // Per-request worker limits default to -1 when absent. They are written to static fields
          // of BaseInitialRequest, so they apply process-wide and the most recently constructed
          // queue's values win.
          int minWorkers = -1;
          att = initInfo.GetAttributeNode("minWorkersPerRequest");
          if (att != null) minWorkers = int.Parse(att.Value);
          BaseInitialRequest.DefaultMinWorkers = minWorkers;
          int maxWorkers = -1;
          att = initInfo.GetAttributeNode("maxWorkersPerRequest");
          if (att != null) maxWorkers = int.Parse(att.Value);
          BaseInitialRequest.DefaultMaxWorkers = maxWorkers;
          m_workers = new System.Collections.ArrayList();
          m_waitingInitialRequests = new Swaf.Container.LinkedList();
          // A node with a null element acts as a sentinel that splits the waiting list. Requests
          // that want more threads sit before it, nearer the head. Requests that only need threads
          // sit after it, toward the tail. checkRulesetWaiting and getNextQueueElement rely on
          // this layout.
          m_wantingPos = m_waitingInitialRequests.addHead(null);
          // The semaphore starts at zero, so idle workers get no work until enqueue sets its
          // count.
          m_workAvailSem = new Semaphore(0);
          // Workers are found per thread through this named slot; code here treats a null value as
          // "calling thread is not a worker".
          m_workerSlot = Thread.GetNamedDataSlot("RuleQueueWorker");
          manageWorkers();
          m_stopped = false;
      }
    }
    #endregion construct

    #region config
    public IRuleMonitor Monitor {
      get { return m_monitor; }
      set { m_monitor = value; } 
    }
    #endregion config

    #region working
    /// <summary>
    /// Blocks further enqueues and stops every worker, then releases all semaphore waiters so idle
    /// workers blocked in acquire wake up.
    /// </summary>
    public void stop() {
        m_stopped = true;
        foreach (Worker w in m_workers) {
            w.stopProcessing(false);
        }
        m_workAvailSem.releaseAll();
    }

    /// <summary>
    /// The getter returns the current worker count, and the setter changes the maximum and resizes
    /// the pool. The setter compares against m_maxThreads, not the current count, so setting the
    /// same maximum does nothing.
    /// </summary>
    public uint WorkerCount {
      get { return (uint)m_workers.Count; }
      set {
        if((int)value == m_maxThreads) return;
        m_maxThreads = (int)value;
        manageWorkers();
      }
    }
    #endregion working

    #region queueing
    public IRuleGroup enqueue( IRuleInfo ruleInfo, ICallResults callInfo, IRuleContext context, IRuleGroup group, ICall callback, object ruleParams ) 
    {
        if( m_stopped )
            throw new Exception("Rule Queue is stopped and cannot be reused.");
        IRuleGroup useGroup = getRuleGroupForNextCall( group, callInfo, context.App, true );
        QueueElement qel = new QueueElement( this, ruleInfo, callInfo, context, useGroup, callback, ruleParams );
        return enqueue(qel);
    }
    /// <summary>
    /// An explicit group wins. Otherwise a non-worker thread gets a fresh BaseInitialRequest, and a
    /// worker thread gets a new child of its current group, or the current group itself when
    /// createGroup is false. The call result is added only to newly created groups; the early
    /// returns add nothing.
    /// </summary>
    protected IRuleGroup getRuleGroupForNextCall( IRuleGroup group, ICallResults info, IApplication app, bool createGroup ) {
        System.Diagnostics.Debug.Assert(info is SingleCallAndResult);
        if (group != null)
            return group;
        Worker w = (Worker)Thread.GetData(WorkerSlot);
        ResultsRuleGroup retVal = null;
        if (w == null) {
            retVal = new BaseInitialRequest(app);
        } else {
            if (createGroup)
                retVal = (ResultsRuleGroup)w.CurrentRuleGroup.Group.createChildGroup(true);
            else
                return w.CurrentRuleGroup.Group;
        }
        retVal.addResult((SingleCallAndResult)info);
        return retVal;
    }

    /// <summary>
    /// The first check avoids taking the lock in the common case. It is repeated under the lock so
    /// that two threads enqueuing into one request cannot insert it twice. A request that still
    /// wants threads goes to the head; one that only needs them is inserted at the sentinel on its
    /// tail side.
    /// </summary>
    internal void checkRulesetWaiting(BaseInitialRequest ruleset) {
        if (ruleset != null && ruleset.calcNumThreadsNeeded(true) > 0 && ruleset.QueueWaitingPos == null) {
            lock (m_waitingInitialRequests) {
                if (ruleset.QueueWaitingPos == null) {
                    System.Diagnostics.Debug.WriteLine("Adding ruleset to waiting for threads list");
                    bool needMore = ruleset.calcNumThreadsNeeded(true) != 0;
                    bool wantsMore = ruleset.calcNumThreadsNeeded(false) != 0;
                    if (wantsMore)
                        ruleset.QueueWaitingPos = m_waitingInitialRequests.addHead(ruleset);
                    else if (needMore)
                        ruleset.QueueWaitingPos = m_waitingInitialRequests.insert(ruleset, m_wantingPos, true);
                }
            }
        }
    }

    protected internal uint calcNumNeededThreads() {
      return calcNumNeededThreads(false);
    }

    /// <summary>
    /// Sums the counts of every waiting request, skipping the null sentinel; for example, requests
    /// reporting 2 and 3 give 5.
    /// </summary>
    protected internal uint calcNumNeededThreads(bool useMax) {
      uint retVal = 0;
      LinkedList.NodeRef nr;
      lock( m_waitingInitialRequests ) {
        nr = m_waitingInitialRequests.Head;
        while( nr != null ) {
          if(nr.Element != null)
            retVal += ((BaseInitialRequest)nr.Element).calcNumThreadsNeeded(useMax);
          nr = nr.Next;
        }
      }
      return retVal;
    }
    /// <summary>
    /// When the caller is a worker thread and executeNowIfWorker is set, the rule runs inline on
    /// that thread inside its current group instead of being queued. On return, executeNowIfWorker
    /// is false whenever the rule was queued.
    /// </summary>
    public IRuleGroup enqueue( IRuleInfo ruleInfo, ICallResults callInfo, IRuleContext context, IRuleGroup group, object ruleParams, ref bool executeNowIfWorker) 
    {
        if (m_stopped)
            throw new Exception("Rule Queue is stopped and cannot be reused.");
        Worker w = (Worker)Thread.GetData(WorkerSlot);
        bool doneNow = executeNowIfWorker && w != null;
        IRuleGroup useGroup = getRuleGroupForNextCall(group, callInfo, context.App, !doneNow);
        QueueElement qel = new QueueElement(this, ruleInfo, callInfo, context, useGroup, null, ruleParams, !doneNow);
        IRuleGroup retGroup;
        if (!doneNow) {
            executeNowIfWorker = false;
            retGroup = enqueue(qel);
        }
        else {
            // If constructing the element placed it in the request's own queue, it is pulled back
            // out before it runs here.
            if (qel.RulesetQueuePos != null) {
                w.CurrentRequest.pullFromRuleQueue(qel, null);
            }
            ((IRuleGroupControl)qel.ruleGroup).ruleAdded();
            qel.execute(w);
            retGroup = qel.ruleGroup;
        }
        return retGroup;
    }
        
    /// <summary>
    /// Adds the element to its top-level request and updates the group's rule count. It then
    /// registers the request as waiting if it can use threads, and resets the semaphore to the
    /// waiting list's thread total. Any exception in these steps surfaces as BadRuleCallException
    /// carrying the rule's call id.
    /// </summary>
    private IRuleGroup enqueue(QueueElement el) {
        try
        {
            ((BaseInitialRequest)el.ruleGroup.MainRequest).addRule( el );
            ((IRuleGroupControl)(el.ruleGroup)).ruleAdded();
            checkRulesetWaiting( (BaseInitialRequest)el.ruleGroup.MainRequest );
            m_workAvailSem.setAbsolute( calcNumNeededThreads( true ) );
            return el.ruleGroup;
        } catch(Exception)
        {
            throw new BadRuleCallException( el.ruleInfo.CallInfo.Id );
        }
    }
    #endregion queueing

    #region performing
    /// <summary>
    /// A worker bound to a request takes its next element straight from that request without
    /// touching the semaphore. An unbound worker first acquires the semaphore, blocking only when
    /// waitForWork is set, and returns null if no work is available.
    /// </summary>
    internal QueueElement dequeue(Worker w, bool waitForWork) {
      QueueElement retVal = null;
      BaseInitialRequest cur = w.CurrentRequest;
      if(cur != null)
        retVal = cur.dequeue( w, false );  // Normal case for performance
      else 
      {
        if(!m_workAvailSem.acquire( waitForWork ? -1 : 0 ))
          return null;
        retVal = getNextQueueElement(w);
      }
      return retVal;
    }

    /// <summary>
    /// Under the list lock, the request is taken from the node just before the sentinel, or from
    /// the tail when the wanting side is empty; Head differing from Tail means the list holds more
    /// than the sentinel. A request needing no more threads then leaves the list. One taken from
    /// the tail that now wants threads moves before the sentinel. One taken from the wanting side
    /// that no longer wants threads moves to the tail.
    /// </summary>
    private QueueElement getNextQueueElement(Worker w) {
      QueueElement retVal = null;
      lock( m_waitingInitialRequests ) {
        if( m_waitingInitialRequests.Head != m_waitingInitialRequests.Tail )
        {
          bool fromHead = true;
          LinkedList.NodeRef nr = m_wantingPos.Prev;
          if(nr == null) {
            nr = m_waitingInitialRequests.Tail;
            fromHead = false;
          }
          if(nr != null) {
              BaseInitialRequest brs = (BaseInitialRequest)nr.Element;
              retVal = brs.dequeue(w, true);
              bool wantsMore = brs.calcNumThreadsNeeded(false) != 0;
              bool needsMore = brs.calcNumThreadsNeeded(true) != 0;
              if (!needsMore) { // remove from the waiting list
                  System.Diagnostics.Debug.WriteLine("Removing ruleset from waiting for threads list");
                  m_waitingInitialRequests.remove(nr);
                  brs.QueueWaitingPos = null;
              }
              else { // If it wants threads, it is at the head or needs threads and is not at the head
                  if (wantsMore && !fromHead)
                      m_waitingInitialRequests.moveNode(nr, m_wantingPos, false);
                  else if (fromHead && !wantsMore)
                      m_waitingInitialRequests.moveNode(nr, m_waitingInitialRequests.Tail, true);
              }
          }
        }
      }
      return retVal;
    }
    
    private BaseInitialRequest getNextNeedingRequest() {
      BaseInitialRequest retVal = null;

      return retVal;
    }

    private BaseInitialRequest getNextWantingRequest() {
      return null;
    }
    #endregion performing

    #region workers
    public IRunningRule CurrentThreadRunningRule {
      get {
        IRunningRule retVal = null;
        Worker w = (Worker)Thread.GetData(WorkerSlot);

        if(w != null)
          retVal = w.CurrentRunningRule;
        return retVal;
      }
    }
    /// <summary>
    /// Resizes the pool to m_maxThreads: missing workers are created with the configured apartment
    /// state, and surplus workers are removed from the end and stopped. With 20 workers and a
    /// maximum of 15, the last five are stopped.
    /// </summary>
    protected void manageWorkers() {
      int newWorkers;
      Worker w;

      if(m_workers.Count < m_maxThreads) {
        newWorkers = m_maxThreads - m_workers.Count;
        for(int i=0; i<newWorkers; i++) {
          w = new Worker( this, m_workerApartmentState );
          m_workers.Add(w);
        }
      }
      else {
        int rem = m_workers.Count - m_maxThreads;
        for(int i=0; i<rem; i++) {
          w = (Worker)m_workers[ m_workers.Count - 1];
          m_workers.RemoveAt(m_workers.Count - 1);
          w.stopProcessing( false );
        }
      }
    }

    #endregion workers

    #region properties
    /// <summary>
    /// Reports the semaphore count, which enqueue sets to the needed-thread total and acquisitions
    /// reduce; it is not a count of queued elements.
    /// </summary>
    public uint ElementsInQueue { get { return m_workAvailSem.count; } }
    internal System.LocalDataStoreSlot WorkerSlot { get { return m_workerSlot; } }
    #endregion properties
    ////////////////////////////////
    protected IRuleMonitor m_monitor;
    /// <summary>
    /// Holds the waiting requests plus the null sentinel at m_wantingPos, and also serves as the
    /// lock object for all list access.
    /// </summary>
    protected Swaf.Container.LinkedList m_waitingInitialRequests;
    protected Swaf.Container.LinkedList.NodeRef m_wantingPos;
    private int m_numElInQ = 0;
    private Semaphore m_workAvailSem = null;
    private int m_minThreads = 5;
    private int m_maxThreads = 20;
    private System.Collections.IList m_workers = null;
    private bool m_stopped = true;
    private System.Threading.ApartmentState m_workerApartmentState = System.Threading.ApartmentState.Unknown;
    private LocalDataStoreSlot m_workerSlot;
  }
}
