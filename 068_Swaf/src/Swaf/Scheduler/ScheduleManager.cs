/*
 * Runs scheduled tasks from a thread-pool timer. Tasks sit in a hashtable keyed by task id, and
 * the timer calls processSchedule every m_timerInterval milliseconds. Each tick runs every ready
 * task through the "SchedulerCallTask" business rule, advances its repeat time, and afterwards
 * removes tasks that do not repeat. The timer is disposed when the table empties or is cleared,
 * including at application shutdown, and scheduleTask starts a new one when m_isProcessing is
 * false. Config handlers for Scheduler and Task elements set the interval and create tasks through
 * the "TaskTypes" factory.
 */
using System;
using System.Threading;
using System.Xml;
using System.Collections;

using Swaf.Config;
using Swaf.Call;
using Swaf.BizRule;


namespace Swaf.Scheduler
{
	/// <summary>
	/// Summary description for ScheduleManager.
	/// </summary>
	public class ScheduleManager : IScheduleManager, IConfigPartner
	{
		/// <summary>
		/// Every read or write of the task table locks on this object, and the timer callback holds
		/// that lock while it runs the ready tasks.
		/// </summary>
		protected IDictionary m_tasks;
		protected IList m_tasksToRemove;
		protected IApplication m_app;
		protected IClassFactory m_taskFactory;

		protected Timer m_scheduleTImer;
		protected int m_timerInterval = 1000;
		protected ReaderWriterLock m_rootLock;
		/// <summary>
		/// True while a timer exists; scheduleTask checks it to decide whether a new timer must be
		/// created.
		/// </summary>
		protected bool m_isProcessing;

		private static int s_WaitTimeout = 300;

		public ScheduleManager(IApplication app)
		{
			m_tasks = new Hashtable();
			m_tasksToRemove = new ArrayList();
			
			m_app = app;
			
			resetTimer();

            IAppManagement appMan = app as IAppManagement;
            // The application must implement IAppManagement, because the result of the cast is
            // used without a check; at shutdown every task is cleared and the timer stops.
            appMan.OnAppShutdown += new AppShutdownRequest(OnAppShutdown);
		}


        public void OnAppShutdown(IApplication app)
        {
            clearAllTasks();
        }

		protected void resetTimer()
		{
            if(m_scheduleTImer != null)
                m_scheduleTImer.Dispose();
            // A due time of 0 fires the first tick at once, then every m_timerInterval
            // milliseconds; disposing the old timer first keeps a single timer driving
            // processSchedule.
            m_scheduleTImer = new Timer(new TimerCallback(processSchedule), null, 0, m_timerInterval);
			m_isProcessing = true;
		}

		protected void processSchedule(object source)
		{
			// While the application is in browse mode, ticks do nothing, so ready tasks wait for a
			// later tick.
			if(!m_app.inBrowseMode)
			{
				IList idx = new ArrayList();

				lock(m_tasks)
				{
					foreach(DictionaryEntry task in m_tasks)
					{
						IScheduledTask sTask = (IScheduledTask) task.Value;

						if(sTask.IsReady)
						{
							// The task runs inside the lock, so scheduleTask and removeTask on
							// other threads wait until the whole pass is done.
							m_app.ruleMgr.execute("SchedulerCallTask", null, null, sTask);
                            sTask.moveToNextRepeatTime();

                            // One-shot tasks are only collected here and removed after the loop,
                            // since removing from a hashtable while enumerating it breaks the
                            // enumerator.
                            if(!sTask.IsRepeatable)
                            {
                                if(idx == null)
                                {
                                    idx = new ArrayList();
                                }
                                idx.Add(sTask.Id);
                            }
						}
					}
				}


				if(idx.Count > 0)
				{
					foreach(string id in idx)
					{
						removeTask(id);
					}
				}
			}
		}


		public void clearAllTasks()
		{
			lock(m_tasks)
			{
				m_tasks.Clear();
			}

			// if we cleared all tasks, no more schedule
			// store timer for new task
			stop();
		}


		public void removeTask(string taskId)
		{
			lock(m_tasks)
			{
				m_tasks.Remove(taskId);
			}

			// if we cleared all tasks, no more schedule
			// store timer for new task
			if(m_tasks.Count == 0)
			{
				stop();
			}
		}



		public void stop()
		{
			m_scheduleTImer.Dispose();
			m_isProcessing = false;
		}


		public void createScheduledTask(string taskId, string taskInfo, ICall call)
		{
            // The factory is looked up on first use and then reused by both create methods.
            if(m_taskFactory == null)
            {
			    m_taskFactory = m_app.factories["TaskTypes"];
            }

            scheduleTask(
                    (IScheduledTask)
                        m_taskFactory.createFromPattern(taskInfo, new object[]{taskId, call})
                );
		}

        void IScheduleManager.createScheduledTask(string taskId, XmlElement configInfo)
        {
            if(m_taskFactory == null)
            {
			    m_taskFactory = m_app.factories["TaskTypes"];
            }

            // The lowercased frequency attribute is the factory pattern, so frequency="Daily" is
            // looked up as "daily".
            string type = configInfo.GetAttribute("frequency").ToLower();

            scheduleTask(
                (IScheduledTask)
                    m_taskFactory.createFromPattern(type, new object[]{taskId, configInfo})
            );
        }


		public void scheduleTask(IScheduledTask task)
		{
			lock(m_tasks)
			{
				// Assigning through the indexer replaces any task with the same id instead of
				// throwing.
				m_tasks[task.Id] = task;
			}
			// if no schedule exist, create timer for new task
			if(!m_isProcessing)
			{
				resetTimer();
			}
		}

		public int timerInterval
		{
			get{ return m_timerInterval;}
			set
			{
				// Every assignment rebuilds the timer, even when no tasks are scheduled.
				m_timerInterval = value;
                resetTimer();

			}
		}

		#region IConfigPartner Members


		public void checkConfigStatus()
		{
		}

		public void registerForConfig(IConfigManager config)
		{
			config.registerHandler("...<Scheduler>", new SchedulerConfigHandler(m_app, this));
            config.registerHandler("...<Scheduler> <Task>", new TaskConfigHandler(m_app, this, m_taskFactory));
		}

		#endregion


        // our task config handler class
        protected internal class TaskConfigHandler : ConfigHandler
        {
            protected IScheduleManager m_parent;
            protected IApplication m_app;
            protected IClassFactory m_tasksFactory;

            protected static string[] s_validAttributes = {"id", "frequency", "isSingleton"};

            public TaskConfigHandler(IApplication app, IScheduleManager parent, IClassFactory tasksFactory)
            {
                m_app = app;
                m_parent = parent;
                m_tasksFactory = tasksFactory;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                // do any validation of configInfo being valid. etc..
                configInfo.checkIllegalAttributes(s_validAttributes);

                XmlElement elem = (XmlElement) configInfo.Element;

                // create the scheduled task from the config information
                m_parent.createScheduledTask(elem.GetAttribute("id"), elem);
            }
        }

        // our scheduler config handler class
        protected internal class SchedulerConfigHandler : ConfigHandler
        {
            protected IScheduleManager m_parent;

            protected static string[] s_validAttributes = {"timerInterval"};

            public SchedulerConfigHandler(IApplication app, IScheduleManager parent)
            {
                m_parent = parent;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                // do any validation of configInfo being valid. etc..
                configInfo.checkIllegalAttributes(s_validAttributes);

                XmlElement elem = (XmlElement) configInfo.Element;

                string ti = elem.GetAttribute("timerInterval");
				// A missing or empty attribute gives 1000 ms; timerInterval="500" gives 500 ms
				// ticks, and a non-numeric value makes int.Parse throw.
				m_parent.timerInterval = (ti.Equals(""))?1000:int.Parse(ti);

            }
        }


	}


}
