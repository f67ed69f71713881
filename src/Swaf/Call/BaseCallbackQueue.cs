/*
 * Holds calls, with optional argument arrays, in a FIFO queue until a subclass runs them through
 * processQueue. Each call is dequeued under the lock but run outside it, so calls added meanwhile
 * are handled in the same pass. Exceptions thrown by a call are swallowed, and setting IsShutdown
 * stops draining before the next call.
 */
using System;
using System.Collections;

namespace Swaf.Call
{
	public class BaseCallbackQueue : ICallbackQueue
	{
		public BaseCallbackQueue()
		{
			m_callQueue = new Queue();
		}
		public bool IsShutdown
		{
			get
			{
				bool ret;
				lock(syncObject)
				{
					ret = m_isShutdown;
				}
				return ret;
			}
			set
			{
				lock(syncObject)
				{
					m_isShutdown = value;
				}
			}
		}

		public virtual void enqueueCall(ICall call)
		{
			lock (m_callQueue)
			{
				m_callQueue.Enqueue(new CallInfo(call, null));
			}
		}

		public virtual void enqueueCall(ICall call, params object[] info)
		{
			lock (m_callQueue)
			{
				m_callQueue.Enqueue(new CallInfo(call, info));
			}
		}

		protected int processQueue()
		{
			int count = 0;

			while (m_callQueue.Count > 0)
			{
				if (IsShutdown)
				{
					break;
				}
				count ++;

				CallInfo info = null;

				lock (m_callQueue)
				{
					info = (CallInfo)m_callQueue.Dequeue();
				}

				try
				{
					if (info.Info == null)
					{
						info.Call.call();
					}
					else
					{
						info.Call.call(info.Info);
					}
				}
				catch (Exception)
				{
				}
			}

			return count;
		}

		private class CallInfo
		{
			public CallInfo(ICall call, object[] info)
			{
				Call = call;
				Info = info;
			}

			public ICall Call;
			public object[] Info;
		}

		protected Queue m_callQueue;
		protected bool m_isShutdown;
		protected object syncObject = new object();
	}
}
