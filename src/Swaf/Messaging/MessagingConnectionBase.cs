/*
 * A connection base class that holds an IMessagingConnectionInfo. The info comes empty, from a
 * lookup by config id, or from the caller. Its receive methods return null, its send methods
 * return false, and its admin members throw MessagingException. Subclasses override these members
 * to do real work. MsgSys resolves the messaging system from the info's MessagingSystemId each
 * time it is read.
 */
using System.Collections;

namespace Swaf.Messaging
{
	public class MessagingConnectionBase : IMessagingConnection
	{
		protected IMessagingConnectionInfo m_info;
		
		public MessagingConnectionBase()
		{
			m_info = new QueueConnectionInfo();
		}
		/// <summary>
		/// Looks up the connection info whose id matches configId through
		/// MessagingSystemBase.findConnectionInfo.
		/// </summary>
		public MessagingConnectionBase(string configId)
		{
			// need to read the configuration file and look for a messaging connection with the id of configId
			m_info = MessagingSystemBase.findConnectionInfo(configId);
		}
		public MessagingConnectionBase(IMessagingConnectionInfo info)
		{
			m_info = info;
		}

		#region IMessagingConnection Members

		public IMessagingConnectionInfo Config
		{
			get
			{
				return m_info;
			}
		}

		#endregion

		#region IMessagingSystemAdmin Members

		public virtual void clearAll()
		{
			throw new MessagingException("Not implemeneted");
		}

		public virtual long MessageCount
		{
			get{throw new MessagingException("Not implemeneted");}
		}
		#endregion

		#region IMessagingConnection Members
		public virtual IMessage receive(int timeoutInMS)
		{
			return null;
		}
		public virtual IMessage receive()
		{
			return null;
		}


		/// <summary>
		/// In the base class every send overload reports failure by returning false, and nothing is
		/// sent.
		/// </summary>
		public virtual bool send(string message, IDictionary msgProperties, string encryptName)
		{
			return false;
		}
		public virtual bool send(string message, string encryptName)
		{
			return false;
		}

		public virtual bool send(string message, IDictionary msgProperties)
		{
			return false;
		}

		public virtual bool send(string message)
		{
			return false;
		}

		#endregion

		#region IQueueConnection
		public virtual IEnumerable ReverseMessages
		{
			get
			{
				return null;
			}
		}
		#endregion


		#region ITopicConnection Members

		public virtual IEnumerable Messages
		{
			get
			{
				return null;
			}
		}

		#endregion

		#region internal methods
		/// <summary>
		/// Reads m_info.MessagingSystemId on every access, so it needs m_info to be set. A
		/// connection built with a null info fails here.
		/// </summary>
		protected IMessagingSystem MsgSys
		{
			get
			{
				return MessagingSystemBase.getThreadSafeMessagingSystem(m_info.MessagingSystemId);
			}
		}
		#endregion
	}

}
