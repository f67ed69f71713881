namespace Swaf.BizRule.ThreadedQueue
{
	using System;
	using System.Collections;
	using System.Diagnostics;
	using Swaf;
	using Swaf.Container;

	public class BaseInitialRequest: ResultsRuleGroup, IInitialRequest
	{
		protected static ulong s_baseIdIndex = 0;
		internal static int DefaultMinWorkers = 3;
		internal static int DefaultMaxWorkers = -1;
		protected RuleQueue m_ruleQueue;
		protected int m_minWorkers = DefaultMinWorkers;
		protected int m_maxWorkers = DefaultMaxWorkers;
		protected uint m_queuedCount = 0;
		protected ulong m_id = 0;
		protected IApplication m_app;
		protected LinkedList.NodeRef m_ruleQueueWaitingPos;

		/// <summary>
		/// Internal LinkedList to store the waiting workers in for the rule
		/// </summary>
		protected LinkedList m_internalQueue = null;

		/// <summary>
		/// Internal dictionary to store the worker threads in.  The Dictionary is being used as a set.
		/// </summary>
		protected IDictionary m_workers = null;

		public BaseInitialRequest(IApplication app):this(DefaultMinWorkers, DefaultMaxWorkers)
		{
			m_app = app;
		}

		public BaseInitialRequest(int minWorkers, int maxWorkers):base(null)
		{
			m_id = calcNextRuleCallId();
			m_ruleQueue = (RuleQueue) BasicExecutor.RuleQueue;
			m_minWorkers = minWorkers;
			m_maxWorkers = maxWorkers;
		}

		public ulong Id	{get{return m_id;}}
		public int MinWorkers{get{return m_minWorkers;}set{m_minWorkers = value;}}
		public int MaxWorkers{get{return m_maxWorkers;}set{m_maxWorkers = value;}}
		public uint ActiveRuleCount{get{return (uint)Workers.Count;}}
		public IApplication App{get {return m_app;}}
		public uint EnqueuedRuleCount{get {return m_queuedCount;}}


		/// <summary>
		/// Worker item for the QueueElement at the tail of the queue, returns null if there is nothing in the queue.
		///   Synchronized on the internal queue.
		///   Also removes this element from the RuleQueue queue.
		///   If addWorkerToListOfWorkers then call addWorker as well.
		/// </summary>
		/// <param name="addWorkerToListOfWorkers">Add the sent worker to the internal list of workers.</param>
		internal QueueElement dequeue(Worker w, bool addWorkerToListOfWorkers)
		{
			QueueElement ret = null;
			lock(this.InternalQueue)
			{
				if (InternalQueue.Tail == null)
					return null;
				ret = (QueueElement) InternalQueue.Tail.Element;
				// The count changes under the queue lock so it stays equal to the number of queued
				// items.
				m_queuedCount--;
				InternalQueue.remove(InternalQueue.Tail);
				ret.RulesetQueuePos = null;
			}
			if (addWorkerToListOfWorkers)
			{
				addWorker(w);
			}
			return ret;
		}
		public override IInitialRequest MainRequest
		{
			get{return this;}
		}
		internal LinkedList.NodeRef QueueWaitingPos
		{
			set{m_ruleQueueWaitingPos = value;}
			get{return m_ruleQueueWaitingPos;}
		}

		internal bool NeedMoreThreads
		{
			get
			{
				bool ret = false;
				// Only MinWorkers is checked here; MaxWorkers is not.
				if ((InternalQueue.Head != null) && this.Workers.Count < MinWorkers)
					ret = true;
				return ret;
			}
		}
		protected internal uint calcNumThreadsNeeded(bool useMax)
		{
			// A limit of -1 means no limit. With MaxWorkers 5, 2 workers and 10 queued items this
			// gives 3; with 1 queued item it gives 1; with 6 workers and MinWorkers 3 it gives 0.
			int rulesAvailableForWorkers = useMax?MaxWorkers:MinWorkers;
			if (rulesAvailableForWorkers == -1)
				rulesAvailableForWorkers = Int32.MaxValue;
			int maxToAdd = rulesAvailableForWorkers - Workers.Count;
			if (maxToAdd > m_queuedCount)
				maxToAdd = (int)m_queuedCount;
			if (maxToAdd < 0)
				maxToAdd = 0;
			return (uint) maxToAdd;
		}
		internal void addRule(QueueElement el)
		{
			lock(InternalQueue)
			{
				m_queuedCount ++;
				// New items go in at the head and dequeue takes the tail, so items leave in the
				// order they were added.
				el.RulesetQueuePos = InternalQueue.addHead(el);
			}
		}
		internal void pullFromRuleQueue(QueueElement el, Worker w)
		{
			// This removes a given element, not the tail, and adds the worker while still holding
			// the queue lock.
			lock(InternalQueue)
			{
				m_queuedCount --;
				InternalQueue.remove(el.RulesetQueuePos);
				if (w != null)
					addWorker(w);
			}
		}

		internal BaseInitialRequest removeWorker(Worker w)
		{
			// This is worked out before taking the Workers lock.
			uint numThreadsNeededForRuleSets = m_ruleQueue.calcNumNeededThreads();
			int currentWorkerCount;
			lock(Workers)
			{
				displayDebugInfo("-");
				currentWorkerCount = Workers.Count;
				// The worker is kept for this request while items still wait and the count is at
				// most MinWorkers, or at most MaxWorkers when the rule queue needs no more
				// threads. Returning this leaves the worker in the set.
				if ((InternalQueue.Head != null) && (currentWorkerCount <= MinWorkers ||
					(currentWorkerCount <= MaxWorkers && numThreadsNeededForRuleSets == 0)))
				{
					// Bring this thread back too
					return this;
				}
				Workers.Remove(w);
			}
			return null;
		}
		private void addWorker(Worker w)
		{
			lock(Workers)
			{
				// Key and value are the same worker, so adding it twice still leaves one entry.
				Workers[w] = w;
				displayDebugInfo("+");
			}
		}
		protected void displayDebugInfo(String prefix)
		{
			Debug.WriteLine(String.Format("{0}: {1} InitialRequest Worker Count: {2} - Total Rules: {3} - Rules Completed: {4}",m_id,prefix,Workers.Count,MinWorkers,RulesCompletedCount));
		}
		private static ulong calcNextRuleCallId()
		{
			return ++s_baseIdIndex;
		}
		
		protected LinkedList InternalQueue
		{
			//synchronized access
			get
			{
				if (m_internalQueue == null)
				{
					lock(this)
					{
						if (m_internalQueue == null)
							m_internalQueue = new LinkedList();
					}
				}
				return m_internalQueue;
			}
		}
		
		protected IDictionary Workers
		{
			//synchronized access
			get
			{
				if (m_workers == null)
				{
					lock(this)
					{
						if (m_workers == null)
							m_workers = new Hashtable();
					}
				}
				return m_workers;
			}
		}
	}
}
