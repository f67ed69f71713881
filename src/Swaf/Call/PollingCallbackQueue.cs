using System;
using System.Collections;

namespace Swaf.Call
{
	/// <summary> Handles polling of a callback queue.  The idea is that can be setup as
	/// to run at intervals and provide callback support to objects that live in main
	/// thread.
	/// </summary>
	public class PollingCallbackQueue : BaseCallbackQueue
	{
		protected IList m_permCalls;
		
		public PollingCallbackQueue() : 
			base()
		{
			m_permCalls = new ArrayList();
		}

		/// <summary> Adds a call to the list of calls to call each time the queue is polled.
		/// </summary>
		public void addPermCall(ICall call)
		{
			// The list is locked in both places so adding a call cannot break an enumeration
			// running inside pollQueue.
			lock(m_permCalls)
			{
				m_permCalls.Add(call);
			}
		}
		
		/// <summary> Handles polling the queue.
		/// </summary>
		public void pollQueue(object sender,  EventArgs args)
		{
			// Queued callbacks always run before the permanent calls on each poll.
			processQueue();
			lock(m_permCalls)
			{
				// The lock is held while each call runs, so a permanent call that calls
				// addPermCall on another thread waits until the poll ends.
				foreach (ICall call in m_permCalls)
					call.call(new object[] {});
			}
		}
		

	}
}
