/*
 * Keeps weak references to expirable nodes and polls them on a background thread about once a
 * second. Each pass calls check on every live node and drops entries whose node reports expired or
 * has been collected. At application shutdown, expireAll clears every live node and removes their
 * entries. All list access happens under a lock on the list, so addItem can run from any thread
 * while a pass is in progress.
 */
using System;
using System.Collections;
using System.Threading;
using Swaf.Container;
using Swaf;
using Swaf.Util;

namespace Swaf
{
	internal class ExpirationManager
	{
		public ExpirationManager()
		{
			m_checkInterval = 1000;
			m_expireItems = new ArrayList();
			m_workThread = new Thread(new ThreadStart(workThread));
			m_workThread.Name = "ExpirationManager";
			// Background, so the endless polling loop does not keep the process alive on exit.
			m_workThread.IsBackground = true;
			((IAppManagement)Application.globalApp).OnAppShutdown += new AppShutdownRequest(expireAll);
			m_workThread.Start();
		}

		public void expireAll(IApplication app)
		{
			expireAll();
		}

		public void expireAll()
		{
			ArrayList expired;

			lock (m_expireItems)
			{
				expired = new ArrayList();
				foreach (WeakReference r in m_expireItems)
				{
					IExpireNode node = (IExpireNode)r.Target;
					if (node != null)
					{
						node.clear();
						expired.Add(r);
					}
				}
				foreach (WeakReference r in expired)
				{
					m_expireItems.Remove(r);
				}				
			}
		}

		public void addItem(IExpireNode item)
		{
			WeakReference r;
			lock (m_expireItems)
			{
				r = new WeakReference(item);
				if (item != null && !m_expireItems.Contains(r))
				{
					m_expireItems.Add(r);
				}
			}
		}

		protected void workThread()
		{
			// An exception in a pass ends only that pass; checks resume on the next pass.
			while (true)
			{
				try
				{
					checkExpirations();
				}
				catch (Exception) {}
				Thread.Sleep(m_checkInterval);
			}
		}

		protected void checkExpirations()
		{
			ArrayList expired;

			lock (m_expireItems)
			{
				expired = new ArrayList();
				foreach (WeakReference r in m_expireItems)
				{
					IExpireNode node = (IExpireNode)r.Target;
					if (node != null)
					{
						// An item whose check throws stays registered and does not keep the items
						// after it from being checked.
						try
						{
							node.check();
							if (node.isExpired)
							{
								expired.Add(r);
							}
						}
						catch (Exception) {}
					}
					else
					{
						// Entries whose target has been garbage collected are pruned in the same
						// pass.
						expired.Add(r);
					}

				}
				foreach (WeakReference r in expired)
				{
					m_expireItems.Remove(r);
				}				
			}
		}

		protected int m_checkInterval;
		protected IList m_expireItems;
		protected Thread m_workThread;
	}	
}
