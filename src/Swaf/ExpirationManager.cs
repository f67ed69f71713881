/*
 * Keeps weak references to expirable nodes and checks them on a background thread once per
 * interval, dropping nodes that report expiry or have been garbage collected. On application
 * shutdown expireAll clears each live node and removes it from the list. Sweeps, registrations and
 * shutdown clearing all lock the list, so they never overlap.
 */
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;

using Swaf.Container;

namespace Swaf
{
	internal class ExpirationManager
	{
		protected int m_checkInterval;
		protected IList m_expireItems;
		protected Thread m_workThread;
		public ExpirationManager()
		{
			// Milliseconds between sweeps, passed to Thread.Sleep.
			m_checkInterval = 1000;
			m_expireItems = new ArrayList();
			m_workThread = new Thread(new ThreadStart(workThread));
			m_workThread.Name = "ExpirationManager";
			// As a background thread it does not keep the process alive at exit.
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
			ArrayList itemsToRemove;
			lock(m_expireItems)
			{
				itemsToRemove = new ArrayList();
				foreach(object expireRef in m_expireItems)
				{
					WeakReference expireCon = (WeakReference) expireRef;
					// Nodes already collected are skipped here and left for the next sweep to
					// remove.
					IExpireNode node = (IExpireNode)expireCon.Target;
					if(node != null)
					{
						node.clear();
						itemsToRemove.Add(expireCon);
					}
				}

				// Removal happens after the loop because an ArrayList cannot change while it is
				// being enumerated.
				foreach(object expireRef in itemsToRemove)
				{
					WeakReference expireCon = (WeakReference) expireRef;
					m_expireItems.Remove(expireCon);
				}
			}
		}

		public void addItem(IExpireNode item)
		{
			lock(m_expireItems)
			{
				WeakReference itemRef = new WeakReference(item);
				if(item != null && !m_expireItems.Contains(itemRef))
					m_expireItems.Add(itemRef);
			}
		}

		protected void workThread()
		{
			// Runs until the process ends; an exception in one sweep is traced and the next sweep
			// still happens.
			while(true)
			{
				try
				{
					checkExpirations();
				}
				catch(Exception e)
				{
					Trace.WriteLine("ExpirationManager sweep failed: " + e.ToString());
				}
				Thread.Sleep(m_checkInterval);
			}
		}

		protected void checkExpirations()
		{
			lock(m_expireItems)
			{
				ArrayList itemsToRemove = new ArrayList();
				foreach(object expireRef in m_expireItems)
				{
					WeakReference expireCon = (WeakReference) expireRef;
					IExpireNode node = (IExpireNode)expireCon.Target;
					if(node != null)
					{
						// A node whose check throws stays registered and does not keep the nodes
						// after it from being checked.
						try
						{
							node.check();
							// A node is dropped only after check has run and it then reports
							// itself expired.
							if(node.isExpired)
							{
								itemsToRemove.Add(expireCon);
							}
						}
						catch(Exception e)
						{
							Trace.WriteLine("ExpirationManager check failed: " + e.ToString());
						}
					}
					else
					{
						// The target was garbage collected, so its reference is removed.
						itemsToRemove.Add(expireCon);
					}
				}

				foreach(object expireRef in itemsToRemove)
				{
					WeakReference expireCon = (WeakReference) expireRef;
					m_expireItems.Remove(expireCon);
				}
			}
		}
	}
}
