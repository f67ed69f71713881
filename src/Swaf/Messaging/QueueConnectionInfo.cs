/*
 * Describes one message queue endpoint and how it is consumed. It holds host, channel, port, queue
 * manager and name, the messaging system that handles the queue, and listener tuning such as
 * thread counts, read limits and schedule. Fields keep raw text; QueueName, HostName, Channel,
 * Port and QueueManager pass it through the application resource manager on every read, so
 * placeholders resolve at use time. Instances are filled by constructors, setters or an XML
 * element and sorted by resolved queue name, and createConnection asks the MessagingConnections
 * factory for a matching connection.
 */
using System;
using System.IO;
using System.Xml;


namespace Swaf.Messaging
{
	/// <summary>
	/// Summary description for QueueConnectionInfo.
	/// </summary>
	[Serializable]
	public class QueueConnectionInfo : IMessagingConnectionInfo, IComparable, ICloneable
	{ 
		private string m_queueName=null;
		private string	m_type=null;
		private string m_handlername=null;
		private string m_handlermethod=null;
		private string m_hostname=null;
		private string m_channel=null;
		/// <summary>
		/// Kept as text so it can hold an unresolved placeholder; the Port property parses it after
		/// resolution.
		/// </summary>
		private string m_port="1414";
		private string m_queuemanager=null;

		/// <summary>
		/// In milliseconds, 1000 by default.
		/// </summary>
		private int m_listenerStartDelay=1000;
		private int m_maxDepth = 1000000;
		private int m_depth= 0;

		private bool m_create = false;
		private bool m_clusterQueue = false;
		private int m_maxReadMilliseconds=0, m_maxReadCount=0, m_maxIdleMilliseconds=0;
		/// <summary>
		/// Free text, such as the default "30 sec", which is never parsed in this class.
		/// </summary>
		private string m_scheduleInterval="30 sec";
		private int m_maxThreads=3;
		private int m_minThreads=10;
		private string m_destinationQueueName=null;
		private bool m_readToEnd = true;

		private string m_subscriberName=null;
		private string m_publisherName=null;

		private bool m_open = false;
		private bool m_persistent = false;
		private string m_message;
		private string m_correlationID=null;

		private string m_retryQueueName = null;
		private int m_retryCountBeforeAbort = 0;
		private int m_retryInterval = 0;

		private bool m_useTransactions = false;
		private bool m_outputOnly = false;
		/// <summary>
		/// Counter shared by all instances, appended to each UniqueId to keep it distinct.
		/// </summary>
		private static int s_uniqueId = 0;
		private string m_uniqueId = null;
		private string m_messagingSystemId = null;

		public QueueConnectionInfo()
		{
		}
		/// <summary>
		/// Port is stored exactly as given, without resolving or parsing, unlike the XML path.
		/// </summary>
		public QueueConnectionInfo(string queueName, string type, string handlername, string handlermethod, string hostname, string channel, string port, string queuemanager)
		{
			QueueName = queueName;
			Type = type;
			HandlerName = handlername;
			HandlerMethod = handlermethod;
			HostName = hostname;
			Channel = channel;
			m_port = port;
			QueueManager = queuemanager;
		}
		public QueueConnectionInfo(string queueName, string type, string handlername, string handlermethod, string hostname, string channel, string port, string queuemanager, 
		                        int maxReadMilliseconds, int maxReadCount, int maxIdleMilliseconds, string scheduleInterval, int maxThreads, int minThreads)
		{
			m_queueName = queueName;
			Type = type;
			HandlerName = handlername;
			HandlerMethod = handlermethod;
			HostName = hostname;
			Channel = channel;
			m_port = port;
			QueueManager = queuemanager;
			MaxReadMilliseconds=maxReadMilliseconds;
			MaxReadCount=maxReadCount;
			MaxIdleMilliseconds=maxIdleMilliseconds;
			ScheduleInterval=scheduleInterval;
			MinThreads = minThreads;
			MaxThreads = maxThreads;
		}
	/// <summary>
	/// Same as the previous constructor, plus a destination queue name.
	/// </summary>
	public QueueConnectionInfo(string queueName, string destinationQueueName, string type, string handlername, string handlermethod, string hostname, string channel, string port, string queuemanager, 
		                        int maxReadMilliseconds, int maxReadCount, int maxIdleMilliseconds, string scheduleInterval, int maxThreads, int minThreads)
		{
			QueueName = queueName;
			DestinationQueueName = destinationQueueName;
			Type = type;
			HandlerName = handlername;
			HandlerMethod = handlermethod;
			HostName = hostname;
			Channel = channel;
			m_port = port;
			QueueManager = queuemanager;
			MaxReadMilliseconds=maxReadMilliseconds;
			MaxReadCount=maxReadCount;
			MaxIdleMilliseconds=maxIdleMilliseconds;
			ScheduleInterval=scheduleInterval;
			MinThreads = minThreads;
			MaxThreads = maxThreads;
		}
	/// <summary>
	/// Field-by-field copy. The cached UniqueId is not carried over, so the copy gets its own
	/// UniqueId on first use.
	/// </summary>
	public object Clone()
	{
		// Raw, unresolved field values are copied, so the copy resolves its placeholders on each
		// read just as the original does.
		return new QueueConnectionInfo() { 
			m_queueName = m_queueName, 
			m_type = m_type,
			m_handlername = m_handlername,
			m_handlermethod = m_handlermethod,
			m_hostname = m_hostname,
			m_channel = m_channel,
			m_port = m_port,
			m_queuemanager = m_queuemanager,
			m_listenerStartDelay = m_listenerStartDelay,
			m_maxDepth = m_maxDepth,
			m_depth = m_depth,
			m_create = m_create,
			m_clusterQueue = m_clusterQueue,
			m_maxReadMilliseconds = m_maxReadMilliseconds,
			m_maxReadCount = MaxReadCount,
			m_maxIdleMilliseconds = m_maxIdleMilliseconds,
			m_destinationQueueName = m_destinationQueueName,
			m_readToEnd = m_readToEnd,
			m_subscriberName = m_subscriberName,
			m_publisherName = m_publisherName,
			m_open = m_open,
			m_persistent = m_persistent,
			m_message = m_message,
			m_correlationID = m_correlationID,
			m_retryQueueName = m_retryQueueName,
			m_retryCountBeforeAbort = m_retryCountBeforeAbort,
			m_retryInterval = m_retryInterval,
			m_useTransactions = m_useTransactions,
			m_messagingSystemId = m_messagingSystemId,
			m_scheduleInterval = m_scheduleInterval,
			m_maxThreads = m_maxThreads,
			m_minThreads = m_minThreads,
			m_outputOnly = m_outputOnly

		};

	}
	/// <summary>
	/// Builds the instance from configuration XML; parse errors in child values reach the caller.
	/// </summary>
	public	QueueConnectionInfo(XmlElement el)
	{
		initializeFromElement(el);
	}
	protected void initializeFromElement(XmlElement el)
	{
		try
		{
			MessagingSystemId = el.Name;  // presume... could be overwritten by element.
			XmlNodeList nodes = el.ChildNodes;
			// The name attribute gives the queue name, and a queuename child element read later
			// replaces it.
			QueueName = el.GetAttribute("name");

			foreach (XmlNode nd in nodes)
			{
				if (nd is XmlElement)
				{
					XmlElement nel = nd as XmlElement;
					// Element names match case-insensitively; unrecognized children are ignored,
					// and fields without a case keep their defaults.
					switch (nel.Name.ToLower())
					{
						case "messagingsystem" :
							MessagingSystemId = nel.InnerText;
							break;
						case "port" :
							// Port text must already be numeric here, since it goes through
							// int.Parse before the setter turns it back into a string.
							Port = int.Parse(nel.InnerText.Trim());
							break;
						case "hostname" :
							HostName = nel.InnerText;
							break;
						case "channel" :
							Channel = nel.InnerText;
							break;
						case "queuemanager" :
							QueueManager = nel.InnerText;
							break;
						case "queuename" :
							QueueName = nel.InnerText;
							break;
						case "scheduleinterval" :
							ScheduleInterval = nel.InnerText;
							break;
						case "readtoend" :
							// Convert.ToBoolean accepts only true or false text, in any letter
							// case, and throws on anything else.
							ReadToEnd = Convert.ToBoolean(nel.InnerText);
							break;
						case "type" :
							Type = nel.InnerText;
							break;
						case "listenerstartdelay" :
							ListenerStartDelay = Convert.ToInt32(nel.InnerText);
							break;
						case "maxreadmilliseconds" :
							MaxReadMilliseconds = Convert.ToInt32(nel.InnerText);
							break;
						case "maxthreads" :
							MaxThreads = Convert.ToInt32(nel.InnerText);
							break;
						case "minthreads" :
							MinThreads = Convert.ToInt32(nel.InnerText);
							break;
					}
				}
			}
		}
		catch (Cmn.ReflectionException)
		{
			// Both handlers rethrow unchanged, so callers see the original exception and stack.
			throw;
		}
		catch (Exception)
		{
			throw;
		}
	}
	public string UniqueId
	{
		get
		{
			// Built once, on first read, with a double check under a lock on this instance. It is
			// the resolved QueueManager, plus QueueName, plus the next counter value; "QM1" + "IN"
			// + 5 gives "QM1IN5". Later changes to those names do not alter it.
			if (m_uniqueId == null)
			{
				lock (this)
				{
					if (m_uniqueId == null)
						m_uniqueId = QueueManager + QueueName + (++s_uniqueId).ToString();
				}
			}
			return m_uniqueId;
		}
	}
	public string MessagingSystemId
	{
		get { return m_messagingSystemId; } 
		set { m_messagingSystemId = value; }
	}
	public bool UseTransactions 
	{
		get { return m_useTransactions; } 
		set { m_useTransactions = value; } 
	}

	public string Xml 
	{ 
		get 
		{
			// Writes an element named by MessagingSystemId holding the resolved HostName, Channel,
			// Port and QueueManager; the queue name and listener settings are left out.
			StringWriter sw = new StringWriter();
			XmlTextWriter tw = new XmlTextWriter(sw);
			tw.WriteStartElement(MessagingSystemId);

			tw.WriteElementString("HostName",HostName);
			tw.WriteElementString("Channel",Channel);
			tw.WriteElementString("Port",Port.ToString());
			tw.WriteElementString("QueueManager",QueueManager);
			tw.WriteEndElement();
			tw.Close();
			return sw.ToString();
		} 
	}

	public string ScheduleInterval
	{
		get { return m_scheduleInterval; }
		set { m_scheduleInterval = value; }
	}
	public int MaxThreads
	{
		get { return m_maxThreads; }
		set { m_maxThreads = value; }
	}
	public int MinThreads
	{
		get { return m_minThreads; }
		set { m_minThreads = value; }
	}

	public bool ReadToEnd
	{
		get { return m_readToEnd; }
		set { m_readToEnd = value; }
	}

	public int ListenerStartDelay 
	{
		get { return m_listenerStartDelay; }
		set { m_listenerStartDelay = value; }
	}

	public string DestinationQueueName 
	{
		get { return m_destinationQueueName; }
		set { m_destinationQueueName = value; }
	}

	public bool OutputOnly 
	{
		get { return m_outputOnly; }
		set { m_outputOnly = value; }
	}

	public int MaxReadMilliseconds
	{
		get { return m_maxReadMilliseconds; }
		set { m_maxReadMilliseconds = value; }
	}
	public int MaxReadCount
	{
		get { return m_maxReadCount; }
		set { m_maxReadCount = value; }
	}
	public int MaxIdleMilliseconds
	{
		get { return m_maxIdleMilliseconds; }
		set { m_maxIdleMilliseconds = value; }
	}
	
	public string QueueName
	{
		// Resolved on every read; the setter stores the raw text.
		get { return  Application.globalApp.resMgr.resolve(m_queueName); }
		set { m_queueName = value; }
	}

	public string Type
	{
		get { return m_type; }
		set { m_type = value; }
	}

	public string HandlerName
	{
		get { return m_handlername; }
		set { m_handlername = value; }
	}
	public string HandlerMethod
	{
		get { return m_handlermethod; }
		set { m_handlermethod = value; }
	}

	public string HostName
	{
		get { return Application.globalApp.resMgr.resolve(m_hostname); }
		set { m_hostname = value; }
	}

	public string Channel
	{
		get { return Application.globalApp.resMgr.resolve(m_channel); }
		set { m_channel = value; }
	}

	public int Port
	{
		// Resolves, then parses, so a placeholder must resolve to digits; the setter stores the
		// number as text.
		get { return int.Parse(Application.globalApp.resMgr.resolve(m_port)); }
		set { m_port = value.ToString(); }
	}

	public string QueueManager
	{
		get { return Application.globalApp.resMgr.resolve(m_queuemanager); }
		set { m_queuemanager = value; }
	}

	public int MaxDepth
	{
		get { return m_maxDepth; }
		set { m_maxDepth = value; }
	}
	public int Depth
	{
		get { return m_depth; }
		set { m_depth = value; }
	}
	public bool Create
	{
		get { return m_create; }
		set { m_create = value; }
	}
	public bool ClusterQueue 
	{
		get { return m_clusterQueue; }
		set { m_clusterQueue = value; }
	}

	public string PublisherName
	{
		get { return m_publisherName; }
		set { m_publisherName = value; }
	}
	public string SubscriberName
	{
		get { return m_subscriberName; }
		set { m_subscriberName = value; }
	}
	public bool Open
	{
		get { return m_open; }
		set { m_open = value; }
	}
	public bool Persistent
	{
		get { return m_persistent; }
		set { m_persistent = value; }
	}
	public string Message
	{
		get { return m_message; }
		set { m_message = value; }
	}
	public string CorrelationID
	{
		get { return m_correlationID; }
		set { m_correlationID = value; }
	}

	public string RetryQueueName
	{
		get { return m_retryQueueName; }
		set { m_retryQueueName = value; }
	}
	public int RetryCountBeforeAbort
	{
		get { return m_retryCountBeforeAbort; }
		set { m_retryCountBeforeAbort = value; }
	}
	public int RetryInterval
	{
		get { return m_retryInterval; }
		set { m_retryInterval = value; }
	}
	
	public IMessagingConnection createConnection()
	{
		// The messaging system id serves as the factory nickname, and this object is passed to the
		// created connection.
		return (IMessagingConnection)Application.globalApp.factories["MessagingConnections"].createFromNickName(MessagingSystemId, this);
	}

	public int CompareTo(object obj)
	{
		// A null argument sorts before this instance.
		if (obj == null)
			return 1;

		if(!(obj is QueueConnectionInfo))
		{
			throw new ArgumentException();
		}
		
		QueueConnectionInfo c = (QueueConnectionInfo)obj;
		// Compares the resolved names with string.CompareTo, so the ordering follows the current
		// culture.
		return this.QueueName.CompareTo(c.QueueName);
	}
}
}
