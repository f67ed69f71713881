/*
 * Rule notifications from any thread are stored as RuleCallInfo entries in a linked list and
 * delivered by one dispatch thread to every registered child monitor. Each notify method tags an
 * entry with its CallType, appends it at the tail and counts it on a semaphore. The dispatch loop
 * waits on that count, takes the head entry and calls the matching method on each child. The child
 * list is shared by the dispatch thread and by addMonitor and removeMonitor, which all lock the
 * list object itself.
 */
using System;
using System.Collections;
using System.Threading;
using Swaf;
using Swaf.Container;

namespace Swaf.BizRule.ThreadedQueue {
    /// <summary>
    /// Passes rule notifications to its child monitors on one background thread, so callers never
    /// block on a monitor. Notifications reach the monitors in the order they were queued.
    /// </summary>
    public class ThreadedCompositeMonitor : ICompositeMonitor {
        #region construct
        public ThreadedCompositeMonitor() {
            m_children = new System.Collections.ArrayList();
            m_waitingNotifications = new Swaf.Container.LinkedList();
            m_childrenLock = new ReaderWriterLock();
            m_notificationCountingSem = new Semaphore(0);
            // The thread is started only after the list and semaphore exist, because
            // doNotification uses both at once. The loop never returns on its own, so the thread
            // runs until the process exits or the default switch case throws.
            Thread _t = new Thread(new ThreadStart(this.doNotification));
            // As a background thread it does not keep the process alive, so entries still queued
            // at exit are not delivered.
            _t.IsBackground = true;
            _t.Start();

        }
        #endregion construct

        #region notify
        /// <summary>
        /// Each notify method appends under the list lock and releases the semaphore once, so there
        /// is always one semaphore count per queued item.
        /// </summary>
        public void ruleEnqueued(DateTime enqueueTime, int callId, bool isNewRuleset, string ruleName, object callParams) {
            // The entry is appended before the semaphore is released, so when the dispatch thread
            // wakes, the entry it was counted for is already in the list.
            lock (m_waitingNotifications) {
                m_waitingNotifications.addTail(new RuleCallInfo(CallType.enqueued, enqueueTime, callId, ruleName, callParams, isNewRuleset));
            }
            m_notificationCountingSem.release();
        }

        public void ruleCompleted(DateTime completeTime, int callId, string ruleName) {
            lock (m_waitingNotifications) {
                // A completion carries no extra data, so info is null and isNewRuleset is false.
                m_waitingNotifications.addTail(new RuleCallInfo(CallType.completed, completeTime, callId, ruleName, null, false));
            }
            m_notificationCountingSem.release();
        }
        public void ruleFailed(DateTime failTime, int callId, string ruleName, Exception errInfo) {
            lock (m_waitingNotifications) {
                // The exception is stored in the general info field and cast back to Exception at
                // dispatch.
                m_waitingNotifications.addTail(new RuleCallInfo(CallType.failed, failTime, callId, ruleName, errInfo, false));
            }
            m_notificationCountingSem.release();
        }
        public void ruleStarted(DateTime startTime, int callId, string ruleName, object callParams) {
            lock (m_waitingNotifications) {
                m_waitingNotifications.addTail(new RuleCallInfo(CallType.started, startTime, callId, ruleName, callParams, false));
            }
            m_notificationCountingSem.release();
        }

        protected void doNotification() {
            while (true) {
                // Waits until at least one notification is queued; the count guarantees that Head
                // is not null here.
                m_notificationCountingSem.acquire();
                RuleCallInfo rci = null;
                lock (m_waitingNotifications) {
                    rci = (RuleCallInfo)m_waitingNotifications.Head.Element;
                    // The head is read and removed under the same lock that addTail uses, so
                    // entries leave in the order they were appended.
                    m_waitingNotifications.remove(m_waitingNotifications.Head);
                }
                if (rci != null) {
                    IRuleMonitor m;

                    // Holding m_children while calling the monitors blocks addMonitor and
                    // removeMonitor until the dispatch finishes. A monitor that calls either
                    // method from another thread waits for it.
                    lock (m_children) {
                        switch (rci.type) {
                            case CallType.enqueued:
                                // Children are called in the order they were added, each inside
                                // its own try block, so an exception from one child is dropped and
                                // the rest still get the notification.
                                foreach (object monO in m_children) 
                                {
                                    m = (IRuleMonitor)monO;
                                    try { m.ruleEnqueued(rci.time, rci.callId, rci.isNewRuleset, rci.ruleName, rci.info); } catch (Exception) { }
                                }
                                break;
                            case CallType.started:
                                foreach (object monO in m_children) 
                                {
                                    m = (IRuleMonitor)monO;
                                    try { m.ruleStarted(rci.time, rci.callId, rci.ruleName, rci.info); } catch (Exception) { }
                                }
                                break;
                            case CallType.completed:
                                foreach (object monO in m_children) 
                                {
                                    m = (IRuleMonitor)monO;
                                    try { m.ruleCompleted(rci.time, rci.callId, rci.ruleName); } catch (Exception) { }
                                }
                                break;
                            case CallType.failed:
                                foreach (object monO in m_children) {
                                    m = (IRuleMonitor)monO;
                                    // For failures, info carries the Exception.
                                    try { m.ruleFailed(rci.time, rci.callId, rci.ruleName, (Exception)rci.info); } catch (Exception) { }
                                }
                                break;
                            default:
                                // An exception here ends the notification thread, and no later
                                // notifications are delivered.
                                throw new Exception("An unknown CallType was used. Update this switch statement.");
                        }
                    }
                }
            }
        }

        #endregion notify

        #region cmgmt
        public void removeMonitor(IRuleMonitor monitor) {
            lock (m_children) {
                // ArrayList.Remove takes out only the first matching entry and does nothing when
                // the monitor is not in the list.
                m_children.Remove(monitor);
            }
        }

        public void addMonitor(IRuleMonitor monitor) {
            lock (m_children) {
                // Duplicates are not checked, so a monitor added twice is notified twice for each
                // event.
                m_children.Add(monitor);
            }
        }
        #endregion cmgmt

        protected System.Collections.IList m_children; // IRuleMonitor
        protected LinkedList m_waitingNotifications; // RuleCallInfo
        protected Semaphore m_notificationCountingSem;
        protected ReaderWriterLock m_childrenLock;
    }

    /// <summary>
    /// Each entry records one notification until it is dispatched. The meaning of info depends on
    /// type: the call parameters for enqueued and started, the Exception for failed, and null for
    /// completed. isNewRuleset is set only by ruleEnqueued and is false for every other type.
    /// </summary>
    internal class RuleCallInfo {
        public RuleCallInfo(CallType type, DateTime time, int callId, string ruleName, object info, bool isNewRuleset) {
            this.type = type;
            this.time = time;
            this.callId = callId;
            this.ruleName = ruleName;
            this.info = info;
            this.isNewRuleset = isNewRuleset;
        }
        public CallType type;
        public DateTime time;
        public int callId;
        public string ruleName;
        public object info;
        public bool isNewRuleset;
    }

}
