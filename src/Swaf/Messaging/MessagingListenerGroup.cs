using System;
using System.Collections;
using System.Threading;

namespace Swaf.Messaging
{
	/// <summary>
	/// The listeners of one &lt;MessagingListeners&gt; group, all on one messaging system.
	/// start() gives each listener a background thread that processes its messages one at a time;
	/// processSingleMessage waits on the queue itself, so the loop needs no pause of its own.
	/// </summary>
	public class MessagingListenerGroup
	{
		protected IMessagingSystem m_msgSystem;
		protected IList m_listeners = new ArrayList();

		public MessagingListenerGroup(IMessagingSystem msgSystem)
		{
			m_msgSystem = msgSystem;
		}

		public IMessagingSystem MessagingSystem
		{
			get { return m_msgSystem; }
		}

		public void addListener(IMessagingListener listener)
		{
			if (listener != null && !m_listeners.Contains(listener))
				m_listeners.Add(listener);
		}

		public void start()
		{
			foreach (IMessagingListener listener in m_listeners)
			{
				IMessagingListener l = listener;
				Thread t = new Thread(delegate() { while (true) l.processSingleMessage(); });
				t.IsBackground = true;
				t.Start();
			}
		}
	}
}
