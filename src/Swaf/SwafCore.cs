/*
 * Holds several small framework pieces: a name-to-factory lookup, exception types, a macro that
 * encrypts or decrypts text through the application's crypto manager, a UDP client bound with
 * address reuse, a serializable role, and a timer-driven task scheduler. In the scheduler, tasks
 * live in a dictionary keyed by id. A timer tick runs processSchedule, which queues each ready
 * task to the rule manager under the name "SchedulerCallTask"; SchedulerRules has a method of that
 * name that fires the task. Non-repeatable tasks are dropped after firing, and removing the last
 * task stops the timer until scheduleTask restarts it. Config handlers set the tick interval and
 * create tasks from Scheduler elements.
 */
using System;
using System.Text;
using System.Xml;
using System.Threading;
using System.Collections;
using System.Net.Sockets;

namespace Swaf
{
	public class FactoryManager : MarshalByRefObject, IFactoryManager
	{
		#region Members
		/// <summary>
		/// Factories keyed by name; the constructor stores the caller's dictionary reference, so
		/// later changes to it show through this manager.
		/// </summary>
		protected System.Collections.IDictionary m_factories;
		#endregion

		public FactoryManager(IDictionary factories)
		{
			m_factories = factories;
		}

		#region ICollection Members
		public IClassFactory this[string factoryName]
		{
			// An entry that is not an IClassFactory throws InvalidCastException here.
			get { return (IClassFactory)m_factories[factoryName]; }
		}
		#endregion
	}
}
namespace Swaf.Security
{
	[Serializable]
	public class BaseSecurityException : BaseException
	{	
		public BaseSecurityException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
			base(info, context) {}
		public BaseSecurityException(string msg) : base(msg) {}	
		public BaseSecurityException(string msg, Exception innerException): base(msg, innerException) {}
	}
}
namespace Swaf
{
	#region UserContext
	[Serializable]
	public class InvalidSessionException : Swaf.BaseException 
	{
		public InvalidSessionException() {}
		public InvalidSessionException (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info, context) { }
		public InvalidSessionException(string msg) : base(msg) {}		
		public InvalidSessionException(string msg, Exception innerException):base(msg, innerException){}
	} // InvalidSessionException
	#endregion
}
namespace Swaf.Instrumentation
{
	#region CounterException
	[Serializable]
	public class CounterException : BaseException
	{	
		public CounterException() {}
		public CounterException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
		public CounterException(string msg) : base(msg) {}
		public CounterException(string msg, Exception innerException) : base(msg, innerException) {}
	} // CounterException
	#endregion 	
}
namespace Swaf.Crypto
{	

	public class CryptoMacroFunction : Swaf.Resource.IMacro
	{
		protected ICryptoManager m_mgr = null;
		public CryptoMacroFunction(string registeredName)
		{
			// The crypto manager is looked up once, at construction; if this yields null,
			// calcValue returns the parameter text unchanged.
			m_mgr = (ICryptoManager)(Application.currentApp.appData["sysObjs-Crypto"]);
		}
		public string calcValue(string macroName, string macroParams, IDictionary workset)
		{
			// A null parameter string yields an empty result rather than an error.
			if (macroParams == null) return "";

			string sEncryptionClass = "";
			string sEncode =  macroParams;

			// Splits at the first comma only: "k1,a,b" gives class "k1" and text "a,b"; with no
			// comma the class is "" and the whole string is processed.
			int pos = macroParams.IndexOf(',');
			if (pos != -1)
			{
				sEncryptionClass = macroParams.Substring(0, pos); 
				sEncode = macroParams.Substring(pos+1);
			}
			if (m_mgr != null)
			{
				// Any macro name other than "Encrypt" decrypts, so one instance serves both
				// directions.
				if (macroName == "Encrypt")
				{
					// When set, the result is wrapped as "$Decrypt(class,cipher)$" (or
					// "$Decrypt(cipher)$" with no class) so that expanding it later decrypts the
					// value; otherwise the bare cipher text is returned.
					if (CryptoManager.EncryptMacroGenDecrypt)
					{
						System.Text.StringBuilder b = new System.Text.StringBuilder();
						b.Append("$Decrypt(");
						if (sEncryptionClass != "")
							b.Append(sEncryptionClass).Append(",");
						b.Append(m_mgr.encrypt(sEncryptionClass, sEncode)).Append(")$");
						sEncode = b.ToString();
					}
					else
					{
						sEncode = m_mgr.encrypt(sEncryptionClass, sEncode);
					}
				}
				else
				{
					sEncode = m_mgr.decrypt(sEncryptionClass, sEncode);
				}
			}
			return sEncode;
		}
	}
} // Swaf.Crypto
namespace Swaf
{
	public class AdvUdpClient : UdpClient
	{
		public AdvUdpClient(int port)
		{
			// ReuseAddress must be set before Bind to take effect; it lets several sockets bind
			// the same port. The bind covers all local interfaces.
			Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, port));
		}
	}
}

namespace Swaf.Security
{
	#region Role
	[Serializable]
	public class Role : IRole, System.Runtime.Serialization.ISerializable
	{
		protected string m_name = "";
		public Role(string name)
		{
			m_name = name;
		}
		public Role(XmlElement ele)
		{
			// A missing "name" attribute gives an empty name, since GetAttribute returns "" when
			// the attribute is absent.
			m_name = (ele.GetAttribute("name").ToString());
		}
		public Role(Swaf.Container.INameAddressSupport source, string nameElement)
		{
			// The cast throws if the stored value is not a string.
			m_name = (string)(source.get(nameElement));
		}

		public string name
		{
			get { return m_name; }
		}
		#region ISerializable Members
		/// <summary>
		/// Reads the "name" key written by GetObjectData; the two keys must stay identical.
		/// </summary>
		public Role(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			m_name = info.GetString("name");
		}
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("name", m_name);
		}
		#endregion
	}
	#endregion
}
namespace Swaf.Scheduler
{
	#region ScheduleManager
	public class ScheduleManager : IScheduleManager, Swaf.Config.IConfigPartner
	{
		#region Members
		/// <summary>
		/// Tasks by Id; also the lock object for every access to the task set.
		/// </summary>
		protected IDictionary m_tasks;
		protected IList m_tasksToRemove;		
		protected IApplication m_app;
		protected IClassFactory m_taskFactory;
		/// <summary>
		/// Disposed by stop and replaced by resetTimer; at most one is live at a time.
		/// </summary>
		protected System.Threading.Timer m_scheduleTImer;
		protected ReaderWriterLock m_rootLock;
		protected int m_timerInterval = 1000;
		/// <summary>
		/// True while a timer is running; scheduleTask uses it to restart the timer after stop.
		/// </summary>
		protected bool m_isProcessing = false;
		private static int s_WaitTimeout = 300;
		#endregion

		#region Constructors
		public ScheduleManager(IApplication app)
		{
			m_tasks = new Hashtable();			
			m_tasksToRemove = new ArrayList();
			m_app = app;
			// The timer starts at once even with no tasks; ticks over an empty dictionary do
			// nothing.
			resetTimer();
			IAppManagement appManageable = app as IAppManagement;
			// The app must implement IAppManagement, or the null result of the as-cast throws
			// here.
			appManageable.OnAppShutdown += new AppShutdownRequest(OnAppShutdown);
		}
		public void OnAppShutdown(IApplication app)
		{
			clearAllTasks();	
		}
		#endregion
		#region Private Methods
		protected void resetTimer()
		{
			if (m_scheduleTImer != null)
				m_scheduleTImer.Dispose();
			// Due time 0 fires the first tick immediately, then every m_timerInterval ms; ticks
			// run on pool threads and can overlap if one runs longer than the interval.
			m_scheduleTImer = new System.Threading.Timer(new TimerCallback(processSchedule), null, 0, m_timerInterval);
			m_isProcessing = true;
		}
		protected void processSchedule(object source)
		{
			// While the app is in browse mode nothing fires; ready tasks are left for a later
			// tick.
			if (!m_app.inBrowseMode)
			{ 
				IList toRemove = new ArrayList();			
				lock(m_tasks)
				{
					foreach (DictionaryEntry entry in m_tasks)
					{
						IScheduledTask task = (IScheduledTask)entry.Value;
						if (task.IsReady)
						{
							((Swaf.BizRule.IRuleExecutor)m_app.ruleMgr).executeAsync("SchedulerCallTask", null, null, task);							
							// Advancing right after queueing keeps the next tick from firing the
							// same occurrence again, because executeAsync does not wait for the
							// task.
							task.moveToNextRepeatTime();
							if (!task.IsRepeatable)
							{
								if (toRemove == null) toRemove = new ArrayList();
								toRemove.Add(task.Id);
							}
						}
					}
				}
				// remove from tasks
				if (toRemove.Count > 0)
				{
					// Removal happens after the enumeration ends, since changing a Hashtable while
					// enumerating it throws; removeTask takes the lock again for each id.
					foreach (string taskId in toRemove) removeTask(taskId);

				}
			}
		}
		#endregion
		#region Public Methods
		public void clearAllTasks()
		{
			lock(m_tasks)
			{
				m_tasks.Clear();
			}
			stop();
		}
		public void removeTask(string taskId)
		{
			lock(m_tasks)
			{
				m_tasks.Remove(taskId);
			}
			// Emptying the set stops the timer; the next scheduleTask starts a new one.
			if (m_tasks.Count == 0) stop();			
		}
		public IScheduledTask getTask(string taskId)
		{
			lock(m_tasks)
			{
				return m_tasks[taskId] as IScheduledTask;
			}
		}
		public void stop()
		{
			// The constructor always creates a timer, so a timer exists to dispose.
			m_scheduleTImer.Dispose();
			m_isProcessing = false;
		}
		public void createScheduledTask(string taskId, string taskInfo, Swaf.Call.ICall call)
		{
			if (m_taskFactory == null) m_taskFactory = m_app.factories["TaskTypes"];
			// taskInfo picks the pattern in the "TaskTypes" factory, with taskId and call as
			// constructor arguments; the factory is fetched on first use.
			scheduleTask((IScheduledTask)m_taskFactory.createFromPattern(taskInfo, new object[]{taskId, call}));
		}
		void IScheduleManager.createScheduledTask(string taskId, XmlElement configInfo)
		{
			if (m_taskFactory == null) m_taskFactory = m_app.factories["TaskTypes"];
			// Lowercased so "Daily" and "daily" select the same pattern.
			string frequency = configInfo.GetAttribute("frequency").ToLower();
			scheduleTask((IScheduledTask)m_taskFactory.createFromPattern(frequency, new object[]{taskId, configInfo}));
		}

		public void scheduleTask(IScheduledTask task)
		{
			lock(m_tasks)
			{
				// A task with an existing Id replaces the old one.
				m_tasks[task.Id] = task;
			}
			if (!m_isProcessing) resetTimer();
		}
		#endregion

		#region Properties
		public int timerInterval
		{
			set
			{
				m_timerInterval = value;
				// Setting the interval always replaces the timer, restarting it even when no tasks
				// are scheduled.
				resetTimer(); 
			}
			get { return m_timerInterval;}
		}
		#endregion
		#region Config
		public void checkConfigStatus()
		{
		}
		public void registerForConfig(Swaf.Config.IConfigManager config)
		{
			config.registerHandler("...<Scheduler>", new SchedulerConfigHandler(m_app, this));
			// m_taskFactory may still be null here; the handler keeps it, but tasks are created
			// through the parent, which loads the factory itself.
			config.registerHandler("...<Scheduler> <Task>", new TaskConfigHandler(m_app, this, m_taskFactory));
			config.registerHandler("...<Scheduler> <UserTask>", new TaskConfigHandler(m_app, this, m_taskFactory));
		}
		protected internal class TaskConfigHandler : Swaf.Config.ConfigHandler
		{
			/// <summary>
			/// Attributes allowed on a task element; checkIllegalAttributes rejects any other.
			/// </summary>
			protected static new string[] s_validAttributes = new string[] {"id", "frequency", "isSingleton"};
			protected IScheduleManager m_parent;
			protected IApplication m_app;
			protected IClassFactory m_tasksFactory;
			public TaskConfigHandler(IApplication app, IScheduleManager parent, IClassFactory tasksFactory)
			{
				m_app = app;
				m_parent = parent;
				m_tasksFactory = tasksFactory;
			}
			public override void executeBefore(Swaf.Config.IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_validAttributes);
				XmlElement taskEle = configInfo.Element;
				// The whole element goes to the task so its type can read its own settings.
				m_parent.createScheduledTask(taskEle.GetAttribute("id"), taskEle);	
			}
		}
		protected internal class SchedulerConfigHandler : Swaf.Config.ConfigHandler
		{
			protected static new string[] s_validAttributes = new string[] {"timerInterval"};
			protected IScheduleManager m_parent;
			public SchedulerConfigHandler(IApplication app, IScheduleManager parent)
			{
				m_parent = parent;
			}
			public override void executeBefore(Swaf.Config.IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_validAttributes);
				XmlElement eleSchedule = configInfo.Element;
				string val = eleSchedule.GetAttribute("timerInterval");
				// A missing or empty attribute means 1000 ms; a non-numeric value makes int.Parse
				// throw FormatException.
				m_parent.timerInterval = val.Equals("") ? 1000 : int.Parse(val);
			}
		}
		#endregion
	} // ScheduleManager
	#endregion
	public class SchedulerRules
	{
		public void SchedulerCallTask(IApplication app, Swaf.BizRule.IRuleContext context, IScheduledTask task)
		{
			// Runs on the async worker queued by processSchedule, so a slow task does not hold the
			// scheduler lock.
			task.fireNow();
		}
	}
}
