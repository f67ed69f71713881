using System;
using System.Threading;

namespace Swaf
{
	/// <summary>
	/// Implements a count semaphore.
	/// </summary>
	public class Semaphore
	{
		/// <summary>
		/// The event object that is set to signal the state is set to 'non-zero'. Otherwise, it is reset.
		/// </summary>
		protected ManualResetEvent m_trigger;
		/// <summary>
		/// The count
		/// </summary>
		protected uint m_count;
		/// <summary>
		/// The lock over m_count
		/// </summary>
		protected object m_countLock;


		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="count">The initial count of the semaphore.</param>
		public Semaphore(   uint count  )
		{
			m_count = count;
			m_trigger = new ManualResetEvent(false);
			m_countLock = new Object();
		}

		/// <summary>
		/// Retrieves the current count of the semaphore.
		/// </summary>
		public uint count
		{
			// Read without the lock, so the value can already be stale by the time the caller uses
			// it.
			get {return m_count;}
		}

		/// <summary>
		/// Acquires one count from the semaphore, returning immediately if the count is available, or blocking indefinitely
		/// until the count is available.
		/// </summary>
		public void acquire()
		{
			// A wait time of -1 means wait without a timeout, so the bool result is never false
			// here.
			acquire(-1, 1);
		}

		
		/// <summary>
		/// Acquires all the current counts of the semaphore, returning immediately if any count is available, 
		/// or blocking indefinitely until any count is available.
		/// </summary>
		public void acquireAll()
		{
			// A count of -1 is the marker for taking every available count, not a decrement by
			// one.
			acquire(-1, -1);
		}

		/// <summary>
		/// Acquires all the current counts of the semaphore, returning immediately if any count is available, 
		/// or blocking a maximum amount of <code>waitTime</code> if no counts are available.
		/// </summary>
		/// <param name="waitTime">The amount of time in milliseconds to wait for all counts to become available.</param>
		public void acquireAll(int waitTime)
		{
			acquire(waitTime, -1);
		}

		/// <summary>
		/// Acquires one count from the semaphore, returning immediately if the count is available, or blocking a maximum amount of <code>waitTime</code>.
		/// </summary>
		/// <param name="waitTime">The amount of time in milliseconds to wait for the count to become available.</param>
		/// <returns><code>true</code> if the count is acquired.</returns>
		public bool acquire(int waitTime)
		{
			return acquire(waitTime, 1);
		}

		/// <summary>
		/// Returns true as soon as any count is taken; with waitTime -1 it loops until then.
		/// </summary>
		private bool acquire(int waitTime, int count)
		{
			while (true)
			{
   			    // The count is tested and decremented under the lock, so two threads cannot both
   			    // take the last count.
   			    lock (m_countLock)
   			    {
       				if (m_count > 0)
       				{
	       				// Takes the whole count, so a count of 5 becomes 0 after one acquireAll.
	       				if (count==-1)
	       					m_count = 0;
		       			else
			       			m_count -= (uint)count;
			       		// The event is reset only when the count reaches zero, so later waiters
			       		// block instead of spinning.
			       		if (m_count==0)
			       			m_trigger.Reset();
       				    return true;
   			        }
   			    }
   				// The wait happens outside the lock so release can get the lock and signal. A
   				// signal only wakes waiters, and the loop re-checks because another thread may
   				// take the count first.
   				if (m_trigger.WaitOne(waitTime, false))
   					continue;
   				// The timeout ran out with no count taken.
   				return false;
			}
		}

		/// <summary>
		/// Releases one count from the semaphore. 
		/// </summary>
		public void release()
		{
			release(1);
		}

		/// <summary>
		/// Releases <code>count</code> counts from the semaphore
		/// </summary>
		/// <param name="count"></param>
		public void release(uint count)
		{
			lock (m_countLock)
			{
				// The addition is unchecked, so releasing past uint.MaxValue wraps the count to a
				// small number.
				m_count += count;
				// The event is set while the lock is held, so a waiter cannot see a positive count
				// while the event stays reset.
				m_trigger.Set();
			}
		}

		/// <summary>
		/// Releases ALL the counts from the semaphore.
		/// </summary>
		public void releaseAll()
		{
			lock (m_countLock)
			{
				// Setting the count to uint.MaxValue means later single acquires practically never
				// block.
				m_count = uint.MaxValue;
				m_trigger.Set();
			}
		}

		/// <summary>
		/// Sets the semaphore count to the <code>count</code> specified.
		/// </summary>
		/// <param name="count">The count to set.  A count of zero will cause all waiting code to
		/// block until release... or, until a dead lock if you are the only code generating more
		/// counts.</param>
		public void setAbsolute(uint count)
		{
			lock (m_countLock)
			{
				m_count = count;
				// The event is kept in step with the new count: reset at zero so waiters block,
				// set otherwise.
				if (m_count==0)
					m_trigger.Reset();
				else
					m_trigger.Set();
			}
		}
	}
}
