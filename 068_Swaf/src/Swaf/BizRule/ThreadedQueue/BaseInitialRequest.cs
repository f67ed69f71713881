/*
 * Keeps one request's own queue of rules along with the set of workers serving it. addRule pushes
 * elements at the head of the internal linked list. dequeue takes from the tail, so elements leave
 * in the order they arrived. The queued count changes only under the queue's lock. Workers join
 * through dequeue or pullFromRuleQueue and leave through removeWorker. removeWorker refuses while
 * there is work and the minimum or the global need would be broken. Each request gets an Id from a
 * static counter.
 */
using System;
using System.Collections;
using System.Threading;
using Swaf;
using Swaf.Container;

namespace Swaf.BizRule.ThreadedQueue
{
	public class BaseInitialRequest:ResultsRuleGroup, IInitialRequest
	{
		/// <summary>
		/// Shared by all requests; calcNextRuleCallId pre-increments it, so the first Id is 1.
		/// </summary>
		protected static UInt64 s_baseIdIndex = 0;
		protected RuleQueue m_ruleQueue;
		protected IApplication m_app;
		protected LinkedList.NodeRef m_ruleQueueWaitingPos;
		protected LinkedList m_internalQueue;
		protected UInt32 m_queuedCount=0;
		protected IDictionary m_workers=null;
		protected UInt64 m_id;
		internal static int DefaultMinWorkers=3;
		/// <summary>
		/// -1 means no upper bound; calcNumThreadsNeeded turns it into int.MaxValue.
		/// </summary>
		internal static int DefaultMaxWorkers=-1;
		/// <summary>
		/// Uses the default worker limits and then records the application.
		/// </summary>
		public BaseInitialRequest(IApplication app):this(DefaultMinWorkers, DefaultMaxWorkers)
		{
			m_app=app;
		}

		protected int m_minWorkers=DefaultMinWorkers;
		protected int m_maxWorkers=DefaultMaxWorkers;

		public BaseInitialRequest (int minWorkers, int maxWorkers)
			:base(null)
		{
			m_id=calcNextRuleCallId();
			m_ruleQueue =(RuleQueue)BasicExecutor.RuleQueue;

			m_minWorkers=minWorkers;
			m_maxWorkers=maxWorkers;
		}

		public UInt64 Id
		{
			get{return m_id;}
		}

		public int MinWorkers
		{
			get{return m_minWorkers;}
			set{m_minWorkers=value;}
		}

		public int MaxWorkers
		{
			get{return m_maxWorkers;}
			set{m_maxWorkers=value;}
		}

		public UInt32 ActiveRuleCount
		{
			get{return (UInt32)Workers.Count;}
		}


		public IApplication App
		{
			get{return m_app;}
		}



		public UInt32 EnqueuedRuleCount
		{
			get{return m_queuedCount;}
		}

		public override IInitialRequest MainRequest
		{
			get{return this;}
		}


		/// <summary>
		/// Returns null on an empty queue. The worker is added after the queue lock is released, so
		/// the two locks are never held together here.
		/// </summary>
		internal QueueElement dequeue(Worker w, bool addWorkerToListOfWorkers)
		{
		    QueueElement el=null;
		    Monitor.Enter(InternalQueue);
		    try
		    {
			    if(InternalQueue.Tail==null)
			    {
				    // nothing is queued
				    return null;
			    }
			    el=(QueueElement)InternalQueue.Tail.Element;
			    --m_queuedCount;
			    InternalQueue.remove(InternalQueue.Tail);
			    // Clears the stored node reference because the node is no longer in the queue.
			    el.RulesetQueuePos=null;
		    }
		    finally
		    {
			    Monitor.Exit(InternalQueue);
		    }
		    if(addWorkerToListOfWorkers)
		    {
			    addWorker(w);
		    }
		    return el;
		}

		internal LinkedList.NodeRef QueueWaitingPos
		{		
			get{return m_ruleQueueWaitingPos;}
			set{m_ruleQueueWaitingPos=value;}
		}

		internal bool NeedMoreThreads
		{
			get
			{
				bool rez=false;
				// the queue is not empty and there are fewer workers than the minimum
				if((InternalQueue.Head!=null) && MinWorkers>Workers.Count)
				{
					rez=true;
				}
				return rez;
			}
		}

		/// <summary>
		/// Returns how many more workers could start, limited by the number of queued elements.
		/// With MaxWorkers -1, 2 workers and 5 queued, the result is 5. With a limit of 3 and 4
		/// workers, the negative value becomes 0.
		/// </summary>
		protected internal UInt32 calcNumThreadsNeeded(bool useMax)
		{
			int max=(useMax)?MaxWorkers:MinWorkers;
			if (max==-1){max=int.MaxValue;}
			int canGetThisMany=max-Workers.Count;
			if(canGetThisMany>m_queuedCount){canGetThisMany=(int)m_queuedCount;}
			if(canGetThisMany>=0)
			{
				return (UInt32)canGetThisMany;
			}
			else
			{
				return 0;
			}
		}

		//adds a rule to the ruleset queue
		internal void addRule (QueueElement el)
		{
			Monitor.Enter(InternalQueue);
			try{
				m_queuedCount++;
				// Keeps the node reference so that pullFromRuleQueue can remove this element
				// without a search.
				el.RulesetQueuePos=InternalQueue.addHead(el);
			}
			finally
			{
				Monitor.Exit(InternalQueue);
			}		
		}

		/// <summary>
		/// Takes a specific element out of the queue through its stored position, and may record
		/// the worker, all under the queue lock.
		/// </summary>
		internal void pullFromRuleQueue(QueueElement el, Worker w)
		{
			lock(InternalQueue)
			{
				m_queuedCount--;
				InternalQueue.remove(el.RulesetQueuePos);
				if(w!=null)
				{
					addWorker(w);
				}
			}
		}

		// Removes worker from this initial request's list of workers,
		// returns null if it was removed, return itself if it wasn't permitted.
		internal BaseInitialRequest removeWorker(Worker w)
		{
			// Reads the global queue's thread need before locking, so the decision below also
			// considers other queues.
			UInt32 max=m_ruleQueue.calcNumNeededThreads();
			int numWorkers;
			lock(Workers)
			{
				displayDebugInfo("-");
				numWorkers=Workers.Count;

				// Removal is allowed whenever this queue is empty.
				if(InternalQueue.Head!=null)
				{
					// if there is work to be done,
					// the thread shouldn't be removed
					// if min workers will not be out numbered
					// and the max workers is not violated and they are
					// not needed in another queue
					if(numWorkers<=this.MinWorkers||
						(numWorkers<=this.MaxWorkers &&max==0))
					{
						return this;
					}
				}
				// Removing a worker that is not in the table has no effect.
				Workers.Remove(w);
			}
			return null;
		}


		private void addWorker(Worker w)
		{
			lock(Workers)
			{
				// The worker is keyed by itself, so adding it twice leaves one entry.
				Workers[w]=w;
				displayDebugInfo("+");
			}
		}

		protected void displayDebugInfo(string prefix)
		{
		}

		static private UInt64 calcNextRuleCallId()
		{
			return ++s_baseIdIndex;
		}

		/// <summary>
		/// Lazily creates the queue with double-checked locking on this object; the Workers
		/// property does the same.
		/// </summary>
		protected LinkedList InternalQueue
		{
			get
			{
				if(m_internalQueue==null)
				{
					lock(this)
					{
						if(m_internalQueue==null)
						{
							m_internalQueue=new Swaf.Container.LinkedList();
						}
					}
				}
				return m_internalQueue;
			}
		}


		protected IDictionary Workers
		{
			get
			{
				if(m_workers==null)
				{
					lock(this)
					{
						if(m_workers==null)
						{
							m_workers=new Hashtable();
						}
					}
				}
				return m_workers;
			}
		}

	}
}
