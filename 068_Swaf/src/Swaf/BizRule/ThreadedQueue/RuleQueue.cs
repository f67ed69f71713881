using System;
using Swaf.Construct;
using Swaf.Cmn;
using System.Collections;
using Swaf.Container;

using Swaf.Call;

namespace Swaf.BizRule.ThreadedQueue
{
	/// <summary>
	/// Summary description for RuleQueue.
	/// </summary>
	/// 

	// RuleQueue has two conceptual lists
	//	- Waiting queue - List of BaseInitialRequests that are ready to execute but needs a thread.  
	//		 Includes any RuleGroup
	//	- WorkAvailable queue - list of QueueElements is waiting to be executed.
	//	Although requests are allowed to jump to the head of the queue, QueueElements and Requests are FIFO.  
	//		All requests are in the waiting queue, not all rules are in the work queue but are only added here when requests
	//		are popped off of the waiting queue.

	public class RuleQueue : IRuleQueue
	{
		/// <summary>
		/// Defaults used only until a QueueParams element is read; the worker list is sized to the
		/// max, not the min.
		/// </summary>
		private	int							m_minThreads = 5;
		private	int							m_maxThreads = 20;
		private int							m_numElInQ = 0;
		
		protected IRuleMonitor				m_monitor;
		private bool						m_stopped = true;
		protected Swaf.Container.LinkedList m_waitingInitialRequests;
		protected Swaf.Container.LinkedList.NodeRef	m_wantingPos;

		private Semaphore					m_workAvailSem;
		private System.Collections.IList	m_workers;
		private System.LocalDataStoreSlot	m_workerSlot;
		private System.Threading.ApartmentState		m_workerApartmentState = System.Threading.ApartmentState.Unknown;
 		
        public uint ElementsInQueue
		{
			get { return m_workAvailSem.count; }
		}

		public RuleQueue(System.Xml.XmlElement initInfo)
		{
			// Any element not named QueueParams leaves the queue stopped with no workers or lists,
			// so every later enqueue throws.
			if (initInfo.Name == "QueueParams")
			{
				m_minThreads = int.Parse(initInfo.GetAttribute("minThreads"));
				m_maxThreads = int.Parse(initInfo.GetAttribute("maxThreads"));

				// An unreadable apartment type is ignored and workers keep the Unknown apartment
				// state.
				try
				{
					System.Xml.XmlAttribute atr = initInfo.GetAttributeNode("comApartmentType");
					if (atr != null)
						m_workerApartmentState = (System.Threading.ApartmentState) System.Enum.Parse(typeof(System.Threading.ApartmentState), atr.Value, true);
				}
				catch (Exception e)
				{}
				int minThreads = -1;
				System.Xml.XmlAttribute gs = initInfo.GetAttributeNode("minWorkersPerRequest");
				if (gs != null)
					minThreads = int.Parse(gs.Value);
				// A missing per-request attribute stores -1 into the shared static default on
				// BaseInitialRequest, which affects every request created after this queue.
				BaseInitialRequest.DefaultMinWorkers = minThreads;

				int maxThreads = -1;
				gs = initInfo.GetAttributeNode("maxWorkersPerRequest");
				if (gs != null)
					maxThreads = int.Parse(gs.Value);
				BaseInitialRequest.DefaultMaxWorkers = maxThreads;

			
				
				//create empty list of works
				m_workers = new System.Collections.ArrayList();
				m_waitingInitialRequests = new Swaf.Container.LinkedList();
				// A null sentinel node marks the boundary in the waiting list; requests that must
				// continue go before the head, and those that only want more threads are inserted
				// relative to this marker.
				this.m_wantingPos = m_waitingInitialRequests.addHead(null);
				m_workAvailSem = new Semaphore(0);
				m_workerSlot = System.Threading.Thread.GetNamedDataSlot("RuleQueueWorker");

				manageWorkers();
				m_stopped	= false;
			}
		}

		#region IRuleQueue Members

		public IRuleMonitor Monitor
		{
			get{return m_monitor;}
			set{m_monitor = value;}
		}

		internal System.LocalDataStoreSlot WorkerSlot
		{
			get {return this.m_workerSlot;}
		}

		public void stop()
		{
			m_stopped = true;
			foreach (Worker w in m_workers)
				w.stopProcessing(false);
			// Releasing the semaphore wakes every blocked worker so they can see they were told to
			// stop.
			m_workAvailSem.releaseAll();
		}

		public uint WorkerCount
		{
			get {return (uint) m_workers.Count;}
			set 
			{
				if (value == m_maxThreads)
					return;
				m_maxThreads = (int) value;
				this.manageWorkers();
			}
		}

		#region IRuleExecutor Members
		public IRuleGroup enqueue(IRuleInfo ruleInfo, ICallResults callInfo
			, IRuleContext context, IRuleGroup group, ICall callback, Object ruleParams)
		{
			// when stop is called, the entire Rules Queue is marked as Stopped and can NOT be restarted.
			if (m_stopped == true)
				throw (new Exception("Rule Queue is stopped and cannot be reused."));

			IRuleGroup tmpGrp = this.getRuleGroupForNextCall(group, callInfo, context.App, true);
			QueueElement el = new QueueElement(this, ruleInfo, callInfo
											   , context, tmpGrp, callback, ruleParams);
			return enqueue(el);
		}

		///
		/// Finds or creates new lowest-level rule group with the given info
		///
		protected IRuleGroup getRuleGroupForNextCall(IRuleGroup group
			, ICallResults info, Swaf.IApplication app, bool createGroup)
		{
			ResultsRuleGroup thisGroup = null;
			if (group != null)
				return group;

			// The thread slot holds a Worker only on queue threads, so a null here means the call
			// comes from outside and starts a new top-level request.
			Worker w = (Worker) System.Threading.Thread.GetData(this.WorkerSlot);
			if (w == null)	// if new top-level request
				thisGroup = new BaseInitialRequest(app);
			else if (createGroup) 
				thisGroup = (ResultsRuleGroup) (w.CurrentRuleGroup.Group.createChildGroup(true));
			else
				return w.CurrentRuleGroup.Group;

			thisGroup.addResult(info as SingleCallAndResult);
			return thisGroup;
		}

		internal void checkRulesetWaiting(BaseInitialRequest ruleset)
		{
			// The position is tested again under the lock because another thread may have queued
			// the same request between the first test and taking the lock.
			if (ruleset!=null && ruleset.calcNumThreadsNeeded(true) > 0 && ruleset.QueueWaitingPos == null)
				lock(m_waitingInitialRequests)
				{
					if (ruleset.QueueWaitingPos == null)
					{
						bool reqMore = (ruleset.calcNumThreadsNeeded(true) != 0);
						bool needToContinue = (ruleset.calcNumThreadsNeeded(false) != 0);
 
						if (needToContinue)
							ruleset.QueueWaitingPos = m_waitingInitialRequests.addHead(ruleset);
						else if (reqMore)
							ruleset.QueueWaitingPos = m_waitingInitialRequests.insert(ruleset, this.m_wantingPos, true);
					}
				}
		}

		protected internal uint calcNumNeededThreads()
		{	return calcNumNeededThreads(false);	}

		protected internal uint calcNumNeededThreads(bool useMax)
		{
			uint count = 0;
			LinkedList.NodeRef tmpPos;
			lock (this.m_waitingInitialRequests)
				for (tmpPos = m_waitingInitialRequests.Head; tmpPos != null; tmpPos = tmpPos.Next)
					if (tmpPos.Element != null)
						count += ((BaseInitialRequest)tmpPos.Element).calcNumThreadsNeeded(useMax);
			return count;
		}

		///
		/// Optimization to enqueue one rule and have the queue execute it now on the current thread
		/// without incurring the overhead of a follow on dequeue request.
		///
		/// <remark>
		/// The order of commands in the code is critical for thread reentrant behavior.  In otherwords
		/// we need to add the rule to the top rule group, make the call back ourselves, and then remove
		/// the rule from the top of the queue IFF there are no threads go to it first.
		/// </remark>
		/// 
		public IRuleGroup enqueue(IRuleInfo ruleInfo, ICallResults callInfo
			, IRuleContext context, IRuleGroup group, object ruleParams, ref bool executeNowIfWorker)
		{
			// when stop is called, the entire Rules Queue is marked as Stopped and can NOT be restarted.
			if (m_stopped == true)
				throw (new Exception("Rule Queue is stopped and cannot be reused."));

			Worker currentThread = (Worker) System.Threading.Thread.GetData(this.WorkerSlot);
			bool canCallNow = (executeNowIfWorker && currentThread != null);

			IRuleGroup tmpGrp = this.getRuleGroupForNextCall(group, callInfo
											, context.App, ! canCallNow);
			QueueElement el = new QueueElement(this, ruleInfo, callInfo
												, context, tmpGrp, null, ruleParams, ! canCallNow);
			// Running inline on the calling worker avoids a semaphore round trip; the rule is
			// counted as added before it executes so the group never looks complete while it is
			// running.
			if (canCallNow)	// Short-cut to avoid threading overhead			
			{
				if (el.RulesetQueuePos != null)
					currentThread.CurrentRequest.pullFromRuleQueue(el, null);

				((IRuleGroupControl)el.ruleGroup).ruleAdded();
				el.execute(currentThread);

				return el.ruleGroup;
			}
			executeNowIfWorker = false;
			return enqueue(el);
		}

		private IRuleGroup enqueue(QueueElement el)
		{
			try
			{
				((BaseInitialRequest) el.ruleGroup.MainRequest).addRule(el);
				((IRuleGroupControl)el.ruleGroup).ruleAdded();
				this.checkRulesetWaiting((BaseInitialRequest) el.ruleGroup.MainRequest);
				
				// The semaphore count is set to the total threads wanted by all waiting requests
				// rather than incremented, so it always mirrors the waiting list.
				this.m_workAvailSem.setAbsolute(calcNumNeededThreads(true));
				
				return el.ruleGroup;
			}
			catch (Exception e)
			{
				// Any failure while queuing is reported only as a BadRuleCallException with the
				// call id; the original exception is not attached.
				throw new BadRuleCallException(el.ruleInfo.CallInfo.Id);
			}
		}
		#endregion

		internal QueueElement dequeue(Worker w, bool waitForWork)
		{
			QueueElement el = null;
			BaseInitialRequest request = w.CurrentRequest;
			// A worker already bound to a request keeps draining that request without taking a
			// semaphore permit.
			if (request != null)	// if same thread is still neede then use that thread
				el = request.dequeue(w, false);
			else
			{
				// A wait time of -1 blocks until work arrives and 0 only polls; false means no
				// permit was available.
				if (! m_workAvailSem.acquire(waitForWork ? -1 : 0))
					return null;

				el = getNextQueueElement(w);
			}
			return el;
		}

		private QueueElement getNextQueueElement(Worker w)
		{
			QueueElement el =  null;
			lock (m_waitingInitialRequests)
				{
					// Head equal to Tail means the list holds only the sentinel, so there is no
					// request to serve.
					if (m_waitingInitialRequests.Head != m_waitingInitialRequests.Tail)
					{
						bool queueIsCircular = true;
						// Requests are served from just before the sentinel; when nothing precedes
						// it, the tail is used and the order is not treated as circular.
						Container.LinkedList.NodeRef curPos = this.m_wantingPos.Prev;
						if (curPos == null)	// there wasn't want anything before wanting (circularly)
						{
							curPos = m_waitingInitialRequests.Tail;
							queueIsCircular = false;
						}

                        
						if (curPos != null)
						{
							BaseInitialRequest ruleset = (BaseInitialRequest) curPos.Element;

							el = ruleset.dequeue(w, true);


							bool stillNeedMore = (ruleset.calcNumThreadsNeeded(false) != 0);
							bool reqMore = (ruleset.calcNumThreadsNeeded(true) != 0);
							// Requests that want no more threads leave the list; those still in
							// need rotate around the sentinel so other requests get a turn.
							if (! reqMore)	// remove when finished
							{
								m_waitingInitialRequests.remove(curPos);
								ruleset.QueueWaitingPos = null;
							}
							else if (stillNeedMore && ! queueIsCircular)	// circle around if still want
								m_waitingInitialRequests.moveNode(curPos, m_wantingPos, false);
							else if (queueIsCircular && ! stillNeedMore)
								m_waitingInitialRequests.moveNode(curPos, m_waitingInitialRequests.Tail, true);
						}
					}
				}
			return el;
		}

		private BaseInitialRequest getNextNeedingRequest()
		{
			BaseInitialRequest el = null;
			return el;
		}

		private BaseInitialRequest getNextWantingRequest()
		{
			BaseInitialRequest el = null;
			return el;
		}

		public Swaf.BizRule.IRunningRule CurrentThreadRunningRule
		{
			get
			{
				IRunningRule runningRule = null;
				Worker w = (Worker) System.Threading.Thread.GetData(this.WorkerSlot);
				if (w != null)
					runningRule = w.CurrentRunningRule;
				return runningRule;
			}
		}


		protected void manageWorkers()
		{
			if (m_workers.Count < m_maxThreads)
			{
				int numNew = m_maxThreads - m_workers.Count;
				for (int cnt = 0; cnt < numNew; cnt++)
				{
					Worker w = new Worker(this, m_workerApartmentState);
					m_workers.Add(w);
				}
			}
			else if (m_workers.Count > m_maxThreads)
			{
				// Surplus workers are taken from the end of the list and told to stop without
				// waiting for them to finish.
				int numDelete = m_workers.Count - m_maxThreads;
				for (int cnt=0; cnt < numDelete; cnt++)
				{
					Worker w = (Worker) m_workers[m_workers.Count -1];
					m_workers.RemoveAt(m_workers.Count - 1);
					w.stopProcessing(false);
				}
			}
			
		}

		#endregion
	}
}
