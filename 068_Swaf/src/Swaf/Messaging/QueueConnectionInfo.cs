/*
 * Holds the settings for one messaging queue connection and creates the matching connection
 * through the application's factory. Values come from the constructors, the setters, or an XML
 * element. The name element of that XML picks the messaging system, and its child elements fill
 * individual settings. Queue name, host name, channel, port and queue manager are stored as raw
 * text and passed through the application resource manager's resolve on every read. Clone,
 * CompareTo and the lazily built UniqueId all work from these stored or resolved values.
 */
using System;
using Swaf;

namespace Swaf.Messaging
{
	[Serializable()]
	public class QueueConnectionInfo : IMessagingConnectionInfo, System.IComparable, System.ICloneable
	{

		public QueueConnectionInfo()
		{
			//Do nothing
		}
		/// <summary>
		/// The port is taken as text and stored without parsing, so it is only resolved and parsed
		/// when Port is read. Settings not passed here keep their field defaults.
		/// </summary>
		public QueueConnectionInfo(string queueName, string type, string handlername, string
			handlermethod, string hostname, string channel, string port, string queuemanager)
		{
			QueueName = queueName;
			Type =type;
			HandlerName=handlername;
			HandlerMethod = handlermethod;
			HostName = hostname;
			Channel=channel;
			m_port = port;
			QueueManager=queuemanager;
		}

		/// <summary>
		/// Assigning m_queueName directly has the same effect as the QueueName setter, since that
		/// setter only stores the raw text.
		/// </summary>
		public QueueConnectionInfo(string queueName, string type, string handlername, 
			string handlermethod,
			string hostname, string channel, string port, string queuemanager,
			int maxReadMilliseconds, int  maxReadCount, int maxIdleMilliseconds,
			string scheduleInterval, int maxThreads, int minThreads)
		{
			m_queueName = queueName;
			Type = type;
			HandlerName=handlername;
			HandlerMethod = handlermethod;
			HostName = hostname;
			Channel=channel;
			m_port = port;
			QueueManager=queuemanager;
			MaxReadMilliseconds = maxReadMilliseconds;
			MaxReadCount = maxReadCount;
			MaxIdleMilliseconds = maxIdleMilliseconds;
			ScheduleInterval = scheduleInterval;
			MinThreads = minThreads;
			MaxThreads = maxThreads;
		}

		/// <summary>
		/// Same as the previous constructor, plus the destination queue name.
		/// </summary>
		public QueueConnectionInfo(string queueName, string destinationQueueName, string type, string handlername, 
			string handlermethod,
			string hostname, string channel, string port, string queuemanager,
			int maxReadMilliseconds, int  maxReadCount, int maxIdleMilliseconds,
			string scheduleInterval, int maxThreads, int minThreads)
		{
			QueueName = queueName;
			DestinationQueueName = destinationQueueName;
			Type = type;
			HandlerName=handlername;
			HandlerMethod = handlermethod;
			HostName = hostname;
			Channel=channel;
			m_port = port;
			QueueManager=queuemanager;
			MaxReadMilliseconds = maxReadMilliseconds;
			MaxReadCount = maxReadCount;
			MaxIdleMilliseconds = maxIdleMilliseconds;
			ScheduleInterval = scheduleInterval;
			MinThreads = minThreads;
			MaxThreads = maxThreads;
		}
		#region ICloneable Members
		/// <summary>
		/// Copies the raw stored fields, not the resolved values, so any text that resolve would
		/// replace stays unresolved in the copy. m_uniqueId is not copied, so the clone builds a
		/// new id from the shared counter the first time its UniqueId is read.
		/// </summary>
		public object Clone()
		{
			QueueConnectionInfo ci = new QueueConnectionInfo();
			ci.m_queueName=m_queueName;
			ci.m_type=m_type;
			ci.m_handlername=m_handlername;
			ci.m_handlermethod=m_handlermethod;
			ci.m_hostname=m_hostname;
			ci.m_channel=m_channel;
			ci.m_port=m_port;
			ci.m_queuemanager=m_queuemanager;
			ci.m_listenerStartDelay=m_listenerStartDelay;
			ci.m_maxDepth=m_maxDepth;
			ci.m_depth=m_depth;
			ci.m_create=m_create;
			ci.m_clusterQueue=m_clusterQueue;
			ci.m_maxReadMilliseconds=m_maxReadMilliseconds;
			ci.m_maxReadCount=MaxReadCount;
			ci.m_maxIdleMilliseconds=m_maxIdleMilliseconds;
			ci.m_destinationQueueName=m_destinationQueueName;
			ci.m_readToEnd = m_readToEnd;
			ci.m_subscriberName=m_subscriberName;
			ci.m_publisherName=m_publisherName;
			ci.m_open=m_open;
			ci.m_persistent=m_persistent;
			ci.m_message=m_message;
			ci.m_correlationID=m_correlationID;
			ci.m_retryQueueName=m_retryQueueName;
			ci.m_retryCountBeforeAbort=m_retryCountBeforeAbort;
			ci.m_retryInterval=m_retryInterval;
			ci.m_useTransactions=m_useTransactions;
			ci.m_messagingSystemId = m_messagingSystemId;
			ci.m_scheduleInterval = m_scheduleInterval;
			ci.m_maxThreads = m_maxThreads;
			ci.m_minThreads = m_minThreads;
			ci.m_outputOnly = m_outputOnly;
			return (ci);
		}
		#endregion

		/// <summary>
		/// QueueConnection that takes an XML element as input
		/// </summary>
		/// <param name="el">The Xml Element from the source document that contains
		/// the connection information for this queue.
		/// </param>
		public QueueConnectionInfo(System.Xml.XmlElement el)
		{
			initializeFromElement(el);
		}

		/// <summary>
		/// The element name becomes MessagingSystemId, and the "name" attribute becomes the queue
		/// name. Child elements are then applied in document order, so a later "messagingsystem" or
		/// "queuename" child overrides those first values. Child names are matched
		/// case-insensitively, unknown children are ignored, and non-element nodes such as text or
		/// comments are skipped. Parse errors from int.Parse or Convert are rethrown unchanged.
		/// </summary>
		protected void initializeFromElement(System.Xml.XmlElement el)
		{
			try
			{
				// The element name identifies the messaging system
				MessagingSystemId = el.Name;

				System.Xml.XmlNodeList lst = el.ChildNodes;
				QueueName = el.GetAttribute("name");

				GetType();

				foreach(System.Xml.XmlNode node in lst)
				{
					if (node is System.Xml.XmlElement)
					{
						System.Xml.XmlElement e = node as System.Xml.XmlElement;
						switch (e.Name.ToLower())
						{
							case "messagingsystem":
								MessagingSystemId=e.InnerText;
								break;
							case "port":
								// Trimmed, parsed, then stored back as text through the Port
								// setter. For example, " 1415 " is stored as "1415". The port
								// child must therefore be a plain integer here, or a
								// FormatException is thrown.
								Port = int.Parse(e.InnerText.Trim());
								break;

							case "hostname":
								HostName = e.InnerText;
								break;
							
							case "channel":
								Channel = e.InnerText;
								break;

							case "queuemanager":
								QueueManager = e.InnerText;
								break;
							case "queuename":
								QueueName = e.InnerText;
								break;

							case "scheduleinterval":
								ScheduleInterval = e.InnerText;
								break;

							case "readtoend":
								// Convert.ToBoolean accepts only "true" or "false" in any letter
								// case; other text throws a FormatException.
								ReadToEnd = System.Convert.ToBoolean(e.InnerText);
								break;
								
							case "type":
								Type = e.InnerText;
								break;

							case "listenerstartdelay":
								ListenerStartDelay = System.Convert.ToInt32(e.InnerText);
								break;

							case "maxreadmilliseconds":
								MaxReadMilliseconds = System.Convert.ToInt32(e.InnerText);
								break;

							case "maxthreads":
								MaxThreads = System.Convert.ToInt32(e.InnerText);
								break;

							case "minthreads":
								MinThreads = System.Convert.ToInt32(e.InnerText);
								break;
						}
					}
				}
			}
			catch(Cmn.ReflectionException)
			{
				throw;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Built once per instance under a double-checked lock. The id is the resolved
		/// QueueManager, the resolved QueueName and the next value of the shared static counter
		/// joined as text. For example, "QM1" + "ORDERS" + 1 gives "QM1ORDERS1". After the first
		/// read the id stays the same, even if the queue name changes later.
		/// </summary>
		public string UniqueId
		{
			get
			{
				if (m_uniqueId == null)
				{
					lock (this)
					{
						if (m_uniqueId == null)
							m_uniqueId = QueueManager + QueueName + (++s_uniqueId);
					}
					
				}

				return m_uniqueId;
			}
		}

		public string MessagingSystemId
		{
			get
			{
				return m_messagingSystemId;
			}
			set
			{
				m_messagingSystemId = value;
			}
		}
		public bool UseTransactions
		{
			get
			{
				return m_useTransactions;
			}
			set
			{
				m_useTransactions = value;
			}
		}
		/// <summary>
		/// Writes an element named by MessagingSystemId whose children are HostName, Channel, Port
		/// and QueueManager, using the resolved values. No XML declaration is written. Reading Port
		/// here can throw if the resolved port text is not numeric.
		/// </summary>
		public string Xml
		{
			get
			{
				System.IO.StringWriter s = new System.IO.StringWriter();
				System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(s);
				writer.WriteStartElement(MessagingSystemId);
				writer.WriteElementString("HostName",  HostName);
				writer.WriteElementString("Channel", Channel);
				writer.WriteElementString("Port", Port.ToString());
				writer.WriteElementString("QueueManager", QueueManager);
				writer.WriteEndElement();
				writer.Close();
				return (s.ToString());
			}
		}
		public string ScheduleInterval
		{
			set
			{
				m_scheduleInterval = value;
			}

			get
			{
				return m_scheduleInterval;
			}
		}
		public int MaxThreads
		{
			set
			{
				m_maxThreads = value;
			}
			get
			{
				return m_maxThreads;
			}
		}
		public int MinThreads
		{
			set
			{
				m_minThreads=value;
			}
			get
			{
				return m_minThreads;
			}
		}
		public bool ReadToEnd
		{
			set
			{
				m_readToEnd = value;
			}
			get
			{
				return m_readToEnd;
			}
		}
		public int ListenerStartDelay
		{
			set
			{
				m_listenerStartDelay = value;
			}
			get
			{
				return m_listenerStartDelay;
			}
		}
		public string DestinationQueueName
		{
			set
			{
				m_destinationQueueName = value;
			}
			get
			{
				return m_destinationQueueName;
			}
		}

		public bool OutputOnly
		{
			set
			{
				m_outputOnly = value;
			}
			get
			{
				return m_outputOnly;
			}
		}
		public int MaxReadMilliseconds
		{
			set
			{
				m_maxReadMilliseconds=value;
			}
			get
			{
				return m_maxReadMilliseconds;
			}
		}
		public int MaxReadCount
		{
			set
			{
				m_maxReadCount=value;
			}
			get
			{
				return m_maxReadCount;
			}
		}
		public int MaxIdleMilliseconds
		{
			set
			{
				m_maxIdleMilliseconds = value;
			}
			get
			{
				return m_maxIdleMilliseconds;
			}
		}
		public string QueueName
		{
			set
			{
				m_queueName = value;
			}
			get
			{
				// The stored value is resolved on every read, so the raw text may name a resource
				// that the resource manager replaces.
				return Application.globalApp.resMgr.resolve(m_queueName);
			}
		}
		public string Type
		{
			set
			{
				m_type = value;
			}
			get
			{
				return m_type;
			}
		}
		public string HandlerName
		{
			set
			{
				m_handlername = value;
			}
			get
			{
				return m_handlername;
			}
		}
		public string HandlerMethod
		{
			set
			{
				m_handlermethod = value;
			}
			get
			{
				return m_handlermethod;
			}
		}
		public string HostName
		{
			set
			{
				m_hostname = value;
			}
			get
			{
				// Resolved on each read, like QueueName.
				return Application.globalApp.resMgr.resolve(m_hostname);
			}
		}
		public string Channel
		{
			set
			{
				m_channel = value;
			}
			get
			{
				// Resolved on each read, like QueueName.
				return Application.globalApp.resMgr.resolve(m_channel);
			}
		}
		/// <summary>
		/// Stored as text so that it goes through resolve like the other connection settings. The
		/// getter resolves and then parses; with the default "1414" it returns 1414, and
		/// non-numeric resolved text throws a FormatException.
		/// </summary>
		public int Port
		{
			set
			{
				m_port = value.ToString();
			}
			get
			{
				return(int.Parse(Application.globalApp.resMgr.resolve(m_port)));
			}
		}
		public string QueueManager
		{
			set
			{
				m_queuemanager = value;
			}
			get
			{
				// Resolved on each read, like QueueName.
				return Application.globalApp.resMgr.resolve(m_queuemanager);
			}
		}
		public int MaxDepth
		{
			set
			{
				m_maxDepth = value;
			}
			get
			{
				return m_maxDepth;
			}
		}
		public int Depth
		{
			set
			{
				m_depth = value;
			}
			get
			{
				return m_depth;
			}
		}
		public bool Create
		{
			set
			{
				m_create = value;
			}
			get
			{
				return m_create;
			}
		}
		public bool ClusterQueue
		{
			set
			{
				m_clusterQueue = value;
			}
			get
			{
				return m_clusterQueue;
			}
		}
		public string PublisherName
		{
			set
			{
				m_publisherName = value;
			}

			get
			{
				return m_publisherName;
			}
		}
		public string SubscriberName
		{
			set
			{
				m_subscriberName = value;
			}

			get
			{
				return m_subscriberName;
			}
		}
		public bool Open
		{
			set
			{
				m_open = value;
			}
			get
			{
				return m_open;
			}
		}
		public bool Persistent
		{
			set
			{
				m_persistent=value;
			}
			get
			{
				return m_persistent;
			}
		}
		public string Message
		{
			set
			{
				m_message = value;
			}
			get
			{
				return m_message;
			}
		}
		public string CorrelationID
		{
			set
			{
				m_correlationID= value;
			}
			get
			{
				return m_correlationID;
			}
		}
		public string RetryQueueName
		{
			set
			{
				m_retryQueueName = value;
			}

			get
			{
				return m_retryQueueName;
			}
		}
		public int RetryCountBeforeAbort
		{
			set
			{
				m_retryCountBeforeAbort = value;
			}
			get
			{
				return m_retryCountBeforeAbort;
			}
		}

		public int RetryInterval
		{
			set
			{
				m_retryInterval = value;
			}
			get
			{
				return m_retryInterval;
			}
		}

		/// <summary>
		/// Looks up the "MessagingConnections" factory and creates the entry whose nickname equals
		/// MessagingSystemId, passing this object as the only argument. A result that is not an
		/// IMessagingConnection fails the cast with an InvalidCastException.
		/// </summary>
		public IMessagingConnection createConnection()
		{
			return (IMessagingConnection)Application.globalApp.factories["MessagingConnections"].createFromNickName(MessagingSystemId, new object[]{this});
		}

		#region IComparable Members

		/// <summary>
		/// A null argument sorts before this object (returns 1), and a non-QueueConnectionInfo
		/// argument throws an ArgumentException. Otherwise the order is the string comparison of
		/// the two resolved queue names.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null)
				return 1;
			if (!(obj is QueueConnectionInfo))
				throw new System.ArgumentException();
			QueueConnectionInfo objToCompare = (QueueConnectionInfo) obj;
			return this.QueueName.CompareTo(objToCompare.QueueName);
		}

		#endregion
		private string m_queueName;
		private string m_type;
		private string m_handlername;
		private string m_handlermethod;
		private string m_hostname;
		private string m_channel;
		/// <summary>
		/// The default port is kept as text so that it also passes through resolve when read.
		/// </summary>
		private string m_port="1414";
		private string m_queuemanager;
		/// <summary>
		/// Used when no listenerstartdelay child or setter overrides it.
		/// </summary>
		private int m_listenerStartDelay = 1000;
		private int m_maxDepth = 1000000;
		private int m_depth;
		private bool m_create;
		private bool m_clusterQueue;
		private int m_maxReadMilliseconds;
		private int m_maxReadCount;
		private int m_maxIdleMilliseconds;
		private string m_scheduleInterval = "30 sec";
		private int m_maxThreads=3;
		private int m_minThreads=10;
		private bool m_readToEnd=true;
		private string m_destinationQueueName;
		private string m_subscriberName;
		private string m_publisherName;
		private bool m_open = false;
		private bool m_persistent = false;
		private string m_message;
		private string m_correlationID;
		private string m_retryQueueName;
		private int m_retryCountBeforeAbort;
		private int m_retryInterval;
		private bool m_useTransactions = false;
		private bool m_outputOnly = false;
		/// <summary>
		/// Stays null until UniqueId is first read.
		/// </summary>
		private string m_uniqueId = null;
		private string m_messagingSystemId;

		/// <summary>
		/// Shared by all instances and incremented once for each instance whose UniqueId is built.
		/// </summary>
		private static int s_uniqueId = 0;
	}
}
