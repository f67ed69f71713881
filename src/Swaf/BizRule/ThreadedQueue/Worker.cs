/*
 * Runs one background thread that pulls queued rule elements from a RuleQueue and executes them
 * until told to stop. Each worker thread gets its own FlexiMap cache in a named thread slot and
 * registers itself in the queue's worker slot, so code running on that thread can find both.
 * Disposable cache entries that expire are not dropped at once: the expiry handler cancels the
 * expiry and queues them, and the work loop later removes and disposes them on the worker thread
 * between elements. After each element the worker hands its rule group back to the request through
 * removeWorker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Swaf;
using Swaf.BizRule;

using Swaf.Logging;
using Swaf.Container;

namespace Swaf.BizRule.ThreadedQueue
{
    public class Worker
    {
        protected RuleQueue m_parentQueue;
        private Thread m_workThread;
        private IRuleGroupControl m_currentRuleGroup;
        private bool m_continueToWork = true;
        protected internal IRunningRule m_currentRunningRule = null;
        private LocalDataStoreSlot m_cacheThreadSlot = null;
        protected System.Collections.IList m_expiredCache = new System.Collections.ArrayList();

        /// <summary>
        /// The thread starts inside the constructor, so processWork may already be running before
        /// the constructor returns.
        /// </summary>
        public Worker(RuleQueue queue, System.Threading.ApartmentState comThreadType)
        {
            m_parentQueue = queue;
            m_workThread = new Thread(new ThreadStart(processWork));
            m_workThread.ApartmentState = comThreadType;
            m_workThread.Name = "RuleQueueWorker:" + Guid.NewGuid().ToString();
            m_workThread.Start();
        }

        public Worker(RuleQueue queue)
        {
            m_parentQueue = queue;
            m_workThread = new Thread(new ThreadStart(processWork));
            m_workThread.Name = "RuleQueueWorker:" + Guid.NewGuid().ToString();
            m_workThread.Start();
        }

        /// <summary>
        /// Each queued item is found in the cache by reference comparison in a linear scan, removed
        /// if present, then disposed; a failure is traced and the rest are still handled, and the
        /// list is emptied at the end.
        /// </summary>
        protected void processExpiredList(Swaf.Container.FlexiMap cache)
        {
            object key;
            lock (m_expiredCache)
            {
                foreach (System.IDisposable disp in m_expiredCache)
                {
                    try
                    {
                        key = null;
                        foreach (System.Collections.DictionaryEntry entry in cache)
                        {
                            if (entry.Value == disp)
                            {
                                key = entry.Key;
                                break;
                            }
                        }
                        if (key != null)
                            cache.Remove(key);
                        disp.Dispose();
                    }
                    catch (Exception e)
                    {
                        Application.currentApp.Trace.write(TraceLevels.Verbose, "Unable to dispose of expired cache item {0}.  Error was {1}", disp.GetType().Name, e.ToString());
                    }
                }
                m_expiredCache.Clear();
            }
        }

        /// <summary>
        /// Only IDisposable contents are deferred: they are queued and the expiry cancelled so
        /// processExpiredList can dispose them later; other contents expire normally.
        /// </summary>
        private void Worker_NodeExpiring(object contents, ref bool cancel)
        {
            if (contents is System.IDisposable)
            {
                lock (m_expiredCache)
                {
                    m_expiredCache.Add(contents);
                    cancel = true;
                }
            }
        }
        protected void processWork()
        {            
            // Must run on the worker thread itself, since thread data slots are per thread.
            Thread.SetData(m_parentQueue.WorkerSlot, this);
            LocalDataStoreSlot cacheSlot = Thread.GetNamedDataSlot(BasicExecutor.CACHE_THREAD_SLOT_NAME);
            FlexiMap curCache = new FlexiMap();
            curCache.NodeExpiring += new ExpirationNotification(Worker_NodeExpiring);
            Thread.SetData(cacheSlot, curCache);
            // The flag is checked only between elements, so clearing it lets the current element
            // finish first.
            while (m_continueToWork)
            {
                processSingleElement(true);
                


                // The rule group is replaced with whatever removeWorker returns, so the check here
                // depends on what the request gives back.
                if (m_currentRuleGroup != null)
                {
                    m_currentRuleGroup = CurrentRequest.removeWorker(this);
                }


                if (m_expiredCache.Count > 0)
                {
                    processExpiredList(curCache);
                }
                
            }
        }

        internal void processSingleElement(bool waitForWork)
        {
            QueueElement elem = null;
            try
            {
                // Passing true as waitForWork asks dequeue to wait for work; a null result just
                // lets the loop go round again.
                elem = m_parentQueue.dequeue(this, waitForWork);

                if (elem != null)
                {
                    Cmn.PerfMon.incrementCounter("CurrentWorkersRunning");
                    m_currentRuleGroup = (IRuleGroupControl)elem.ruleGroup;
                    elem.execute(this);
                    Cmn.PerfMon.decrementCounter("CurrentWorkersRunning");
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {

            }

            catch (Exception e)
            {
                Application.currentApp.Trace.write(TraceLevels.Verbose, "Unable to execute queued rule element.  Error was {0}", e.ToString());
            }
            
            
        }

        /// <summary>
        /// Without interuptWork the worker stops only after its current dequeue and element return;
        /// with it the thread is aborted at once.
        /// </summary>
        public void stopProcessing(bool interuptWork)
        {
            m_continueToWork = false;
            if (interuptWork)
                m_workThread.Abort();
        }

        internal IRuleGroupControl CurrentRuleGroup
        {
            get { return m_currentRuleGroup; }
        }

        /// <summary>
        /// Null when no rule group is set; otherwise the group's main request cast to
        /// BaseInitialRequest.
        /// </summary>
        internal BaseInitialRequest CurrentRequest
        {
            get { return CurrentRuleGroup == null ? null : (BaseInitialRequest)CurrentRuleGroup.Group.MainRequest; }
        }

        internal IRunningRule CurrentRunningRule
        {
            get { return m_currentRunningRule; }
        }
    }
}
