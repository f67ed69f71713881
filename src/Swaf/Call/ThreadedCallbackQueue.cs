/*
 * Runs queued callbacks on background threads shared by name. Every ThreadedCallbackQueue created
 * with the same group name joins one CallbackThreadGroup, whose single thread drains all member
 * queues in turn. Each enqueue releases the group's semaphore to wake that thread, which processes
 * every queue through the base processQueue and logs exceptions per queue. Groups live in a static
 * table until shutdownThreadGroups marks every group and member queue as shut down, releases each
 * semaphore so the waiting thread can see the flag and return, and starts a fresh table.
 */
using System;
using System.Collections;
using System.Threading;
using Swaf.Container;

namespace Swaf.Call
{
	public class ThreadedCallbackQueue : BaseCallbackQueue
	{
		private static IDictionary s_callbackThreadGroups = new Hashtable();

		private class CallbackThreadGroup
		{
			private Semaphore m_wait;
			private IList m_queues;
			private Thread m_thread;
			private string m_name;

			public CallbackThreadGroup(string name)
			{
				m_name = name;
				m_wait = new Semaphore(0);
				m_queues = new ArrayList();
				m_thread = new System.Threading.Thread(new ThreadStart(processQueues));
				m_thread.Start();
			}

			private bool shutDown = false;
			private object syncObj = new object();
			
			public bool IsShutdown
			{
				get
				{
					bool ret;
					lock(syncObj)
					{
						ret = shutDown;
					}
					return ret;
				}
				set
				{
					lock(syncObj)
					{
						shutDown = value;
					}
				}
			}

			public void queuedCallAdded()
			{
				m_wait.release();
			}

			public void addQueue(ThreadedCallbackQueue q)
			{
				m_queues.Add(q);
			}

			private void processQueues()
			{
				while (!IsShutdown)
				{
					// One wake-up can cover several enqueues, because each pass drains every queue
					// until it is empty.
					m_wait.acquireAll();

					if (IsShutdown)
						return;

					for (int i = 0, s = m_queues.Count; i < s; i++)
					{
						try
						{
							ThreadedCallbackQueue q = m_queues[i] as ThreadedCallbackQueue;

							q.processQueue();

						}
						catch (Exception err)
						{
							Application.globalApp.Log.write("Exception working with threadedCallbackqueue in ThreadedCallbackQueue.processQueues: {0}", err.ToString());
						}
					}
				}
			}

			public void shutdown()
			{
				IsShutdown = true;
				foreach (ThreadedCallbackQueue q in m_queues)
				{
					q.IsShutdown = true;
				}
				m_wait.release();
			}
		}

		public static void shutdownThreadGroups()
		{
			foreach (CallbackThreadGroup g in s_callbackThreadGroups.Values)
			{
				g.shutdown();
			}
			s_callbackThreadGroups = new Hashtable();
		}

		public static void shutdownThreadGroups(IApplication app)
		{
			shutdownThreadGroups();
		}

		private CallbackThreadGroup m_group;

		public ThreadedCallbackQueue(string groupName)
		{
			m_group = getGroup(groupName);
			m_group.addQueue(this);
		}

		public override void enqueueCall(ICall call)
		{
			base.enqueueCall(call);
			m_group.queuedCallAdded();
		}

		public override void enqueueCall(ICall call, params object[] info)
		{
			base.enqueueCall(call, info);
			m_group.queuedCallAdded();
		}
		
		private CallbackThreadGroup getGroup(string name)
		{
			// The lock makes lookup and creation a single step, so two queues naming the same
			// group at once share one group and one thread.
			lock (s_callbackThreadGroups)
			{
				if (s_callbackThreadGroups.Contains(name))
				{
					return (CallbackThreadGroup)s_callbackThreadGroups[name];
				}
				else
				{
					CallbackThreadGroup n = new CallbackThreadGroup(name);
					s_callbackThreadGroups[name] = n;
					return n;
				}
			}
			
		}
	}
}
