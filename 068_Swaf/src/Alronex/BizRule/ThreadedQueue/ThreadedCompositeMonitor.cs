/*
 * Fans rule-call events out to a set of child monitors on one background thread, so the code that
 * reports an event does not wait on the children. Each report method appends a RuleCallInfo record
 * to a shared linked list under a lock and then releases a counting semaphore once. The thread's
 * loop acquires the semaphore, takes the head record and replays the matching call on every
 * registered child while it holds the children list's lock. Events reach the children in the order
 * they were queued, and adding or removing a child waits for any delivery in progress.
 */
using System;
using System.Collections;
using Alronex.Container;
using System.Threading;

namespace Alronex.BizRule.ThreadedQueue
{
	public class ThreadedCompositeMonitor : ICompositeMonitor
	{
		protected IList m_children;
		
		/// <summary>
		/// FIFO of RuleCallInfo records waiting for delivery; reporting threads and the
		/// notification thread both touch it, so every access is made under a lock on this list.
		/// </summary>
		protected Alronex.Container.LinkedList m_waitingNotifications;
		/// <summary>
		/// Created at zero; each report releases it once after queuing a record, and the loop
		/// acquires it once per record, so the loop reads the head only after something was queued.
		/// </summary>
		protected Alronex.Semaphore m_notificationCountingSem;
		protected ReaderWriterLock m_childrenLock;

		public ThreadedCompositeMonitor()
		{
			m_children = new ArrayList();
			m_waitingNotifications = new LinkedList();
			m_childrenLock = new ReaderWriterLock();
			m_notificationCountingSem = new Semaphore(0);
			Thread newThread = new Thread(new ThreadStart(doNotification));
			// A background thread does not keep the process alive, so the endless delivery loop
			// ends with the application.
			newThread.IsBackground = true;
			newThread.Start();
		}

		protected void doNotification()
		{
			while(true)
			{
				// Blocks until a report has released the semaphore; one acquire matches one queued
				// record.
				m_notificationCountingSem.acquire();

				RuleCallInfo notifyInfo = null;
				lock(m_waitingNotifications)
				{

					notifyInfo = (RuleCallInfo)m_waitingNotifications.Head.Element;
					// Taking the head under the same lock that addTail uses keeps records in
					// arrival order.
					m_waitingNotifications.remove(m_waitingNotifications.Head);
				}

				if (notifyInfo != null)
				{
					try
					{
					// Holding this lock during delivery makes addMonitor and removeMonitor wait
					// until the current event has reached every child, so the list cannot change
					// during the foreach.
					lock(m_children)
					{
						switch (notifyInfo.type)
						{
							case CallType.enqueued:
								foreach (IRuleMonitor child in m_children)
									child.ruleEnqueued(notifyInfo.time, notifyInfo.callId, notifyInfo.isNewRuleset, notifyInfo.ruleName, notifyInfo.info);
								break;

							case CallType.started:
								foreach (IRuleMonitor child in m_children)
									child.ruleStarted(notifyInfo.time, notifyInfo.callId, notifyInfo.ruleName, notifyInfo.info);
								break;

							case CallType.completed:
								foreach (IRuleMonitor child in m_children)
									child.ruleCompleted(notifyInfo.time, notifyInfo.callId, notifyInfo.ruleName);
								break;

							case CallType.failed:
								// For failed events the info field holds the Exception that was
								// passed to ruleFailed.
								foreach (IRuleMonitor child in m_children)
									child.ruleFailed(notifyInfo.time, notifyInfo.callId, notifyInfo.ruleName, (Exception)notifyInfo.info);
								break;

							// An exception here is caught below, so the notification thread keeps
							// delivering later events.
							default:	throw new Exception("An unknown CallType was used. Update this switch statement.");
						}
					}
					}
					catch (Exception)
					{
						// Keep the notification thread running so later events are still delivered.
					}
				}
			}
		}

		#region IRuleMonitor Members

		public void removeMonitor(IRuleMonitor monitor)
		{
			lock(m_children)
			{
				m_children.Remove(monitor);
			}
		}

		public void addMonitor(IRuleMonitor monitor)
		{
			lock(m_children)
			{
				m_children.Add(monitor);
			}
		}

		public void ruleEnqueued(DateTime enqueueTime, int callId, bool isNewRuleset, string ruleName, object callParams)
		{
			lock(m_waitingNotifications)
			{
				// The record is queued before the semaphore is released, so the loop finds it when
				// it wakes.
				m_waitingNotifications.addTail(new RuleCallInfo(CallType.enqueued, enqueueTime, callId, ruleName, callParams, isNewRuleset));
			}
			m_notificationCountingSem.release();
		}
		public void ruleCompleted(DateTime completeTime, int callId, string ruleName)
		{
			lock(m_waitingNotifications)
			{
				m_waitingNotifications.addTail(new RuleCallInfo(CallType.completed, completeTime, callId, ruleName, null, false));
			}
			m_notificationCountingSem.release();
		}
		public void ruleFailed(DateTime failTime, int callId, string ruleName, Exception errInfo)
		{
			lock(m_waitingNotifications)
			{
				m_waitingNotifications.addTail(new RuleCallInfo(CallType.failed, failTime, callId, ruleName, errInfo, false));
			}
			m_notificationCountingSem.release();
		}
		public void ruleStarted(DateTime startTime, int callId, string ruleName, object callParams)
		{
			lock(m_waitingNotifications)
			{
				m_waitingNotifications.addTail(new RuleCallInfo(CallType.started, startTime, callId, ruleName, callParams, false));
			}
			m_notificationCountingSem.release();
		}
		#endregion
	}


    /// <summary>
    /// Snapshot of one reported event: info carries the call parameters for enqueued and started
    /// events, the Exception for failed ones and null for completed ones, and only ruleEnqueued
    /// sets isNewRuleset.
    /// </summary>
    class RuleCallInfo
    {
        public CallType type;
        public System.DateTime time;
        public int callId;
        public string ruleName;
        public object info;
        public bool isNewRuleset;

        public RuleCallInfo(CallType type, System.DateTime time, int callId, string ruleName, object info, bool isNewRuleset)
        {
            this.type = type;
            this.time = time;
            this.callId = callId;
            this.ruleName = ruleName;
            this.info = info;
            this.isNewRuleset = isNewRuleset;

        }
    }
}
