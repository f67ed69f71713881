/*
 * Runs a dedicated thread that keeps taking elements from its parent RuleQueue and executing them.
 * Before looping, the thread stores itself in the queue's WorkerSlot and a fresh FlexiMap cache in
 * the slot named by BasicExecutor.CACHE_THREAD_SLOT_NAME, so rule code on that thread can find
 * both. Expiring disposable cache entries are not dropped at once: the expiry handler cancels the
 * expiry and queues them, and the loop removes and disposes them between elements on the worker's
 * own thread. After each element, the worker detaches from the request of the rule group it ran.
 * The loop ends once stopProcessing clears the continue flag, which can also abort the thread.
 */
using System;
using System.Collections;
using System.Threading;
using Swaf.BizRule;
using Swaf.BizRule.ThreadedQueue;
using Swaf.Container;
using Swaf.Logging;

namespace Swaf.BizRule.ThreadedQueue
{
	public class Worker
	{
		protected RuleQueue m_parentQueue;
		private Thread m_workThread;
		private bool m_continueToWork = true;
		protected IList m_expiredCache = new ArrayList();

		private IRuleGroupControl m_currentRuleGroup;
		protected internal IRunningRule m_currentRunningRule;
		private LocalDataStoreSlot m_cacheThreadSlot;

		public Worker(RuleQueue queue, ApartmentState comThreadType)
		{
			this.m_parentQueue = queue;
			m_workThread = new Thread(new ThreadStart(this.processWork));

			// Sets the COM apartment before Start, because a thread's apartment can only be set
			// while it is unstarted.
			m_workThread.ApartmentState = comThreadType;

			m_workThread.Name = "RuleQueueWorker:" + Guid.NewGuid().ToString();
			m_workThread.Start();
		}

		public Worker(RuleQueue queue)
		{
			this.m_parentQueue = queue;
			m_workThread = new Thread(new ThreadStart(this.processWork));

			m_workThread.Name = "RuleQueueWorker:" + Guid.NewGuid().ToString();
			m_workThread.Start();
		}

		protected void processExpiredList(FlexiMap cache)
		{
			lock (m_expiredCache)
			{
				foreach (IDisposable item in m_expiredCache)
				{
					try
					{
						object key = null;

						// The expired item is known only by value, so its key is found by a linear
						// scan comparing references. If no entry holds the item, it is still
						// disposed.
						foreach (DictionaryEntry de in cache)
						{
							if (de.Value == item)
							{
								key = de.Key;
								break;
							}
						}

						if (key != null)
						{
							cache.Remove(key);
						}

						item.Dispose();
					}
					catch (Exception err)
					{
						// A failing item is logged and skipped, and the list is still cleared
						// afterward, so the item is not retried.
						Application.currentApp.Trace.write(TraceLevels.Verbose, "Unable to dispose of expired cache item {0}.  Error was {1}", item.GetType().Name, err.ToString());
					}
				}

				m_expiredCache.Clear();
			}
		}

		private void Worker_NodeExpiring(object contents, ref bool cancel)
		{
			if (contents is IDisposable)
			{
				lock (m_expiredCache)
				{
					m_expiredCache.Add(contents);
					// Cancelling keeps the entry in the cache until processExpiredList removes and
					// disposes it.
					cancel = true;
				}
			}
		}

		protected void processWork()
		{
			Thread.SetData(m_parentQueue.WorkerSlot, this);

			LocalDataStoreSlot cacheSlot = Thread.GetNamedDataSlot(BasicExecutor.CACHE_THREAD_SLOT_NAME);

			FlexiMap cacheMap = new FlexiMap();

			cacheMap.NodeExpiring += new ExpirationNotification(Worker_NodeExpiring);

			Thread.SetData(cacheSlot, cacheMap);

			while(m_continueToWork)
			{
				processSingleElement(true);

				if (m_currentRuleGroup != null)
				{
					m_currentRuleGroup = CurrentRequest.removeWorker(this);
				}

				if (this.m_expiredCache.Count > 0)
				{
					processExpiredList(cacheMap);
				}
			}
		}

		internal void processSingleElement(bool waitForWork)
		{
			QueueElement toExecute = null;

			try
			{
				toExecute = m_parentQueue.dequeue(this, waitForWork);

				if (toExecute != null)
				{
					Swaf.Cmn.PerfMon.incrementCounter("CurrentWorkersRunning");
					m_currentRuleGroup = (IRuleGroupControl)toExecute.ruleGroup;

					toExecute.execute(this);
					Swaf.Cmn.PerfMon.decrementCounter("CurrentWorkersRunning");
				}
			}
			catch(ThreadAbortException)
			{
			}
			catch(ThreadInterruptedException)
			{
			}
			catch(Exception err)
			{
				Application.currentApp.Trace.write(TraceLevels.Verbose, "Unable to execute queued rule element.  Error was {0}", err.ToString());
			}
		}

		public void stopProcessing(bool interuptWork)
		{
			m_continueToWork = false;
			if(interuptWork)
				this.m_workThread.Abort();
		}

		internal Swaf.BizRule.IRuleGroupControl CurrentRuleGroup
		{
			get
			{
				return m_currentRuleGroup;
			}
		}

		internal Swaf.BizRule.BaseInitialRequest CurrentRequest
		{
			get
			{
				if (CurrentRuleGroup != null)
				{
					return (BaseInitialRequest)CurrentRuleGroup.Group.MainRequest;
				}

				return null;
			}
		}

		internal IRunningRule CurrentRunningRule
		{
			get
			{
				return m_currentRunningRule;
			}
		}
	}
}
