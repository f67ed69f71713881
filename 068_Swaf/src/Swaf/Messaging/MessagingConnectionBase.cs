/*
 * Holds the configuration of one messaging connection and supplies default, overridable versions
 * of every connection operation. Whichever constructor runs sets the connection info once: a fresh
 * empty QueueConnectionInfo, a lookup by configuration id through MessagingSystemBase, or an info
 * object passed in. As written, receive, send and the message enumerations return null or false,
 * while clearAll and MessageCount throw MessagingException.
 */
using System.Collections;
using Swaf.Container;
using Swaf.Exceptions;

namespace Swaf.Messaging
{
	public class MessagingConnectionBase : IMessagingConnection
	{
		#region constructors

		public MessagingConnectionBase()
		{
			m_info = new QueueConnectionInfo();
		}

		public MessagingConnectionBase(string configId)
		{
			m_info = MessagingSystemBase.findConnectionInfo(configId);
		}

		public MessagingConnectionBase(IMessagingConnectionInfo info)
		{
			m_info = info;
		}

		#endregion

		#region IMessagingConnection interface

		public IMessagingConnectionInfo Config
		{
			get
			{ return m_info; }
		}

		public virtual void clearAll()
		{
			throw new MessagingException("Not implemeneted");
		}

		public virtual long MessageCount
		{
			get {
				throw new MessagingException("Not implemeneted");
			}
		}

		public virtual IMessage receive(int timeoutInMS)
		{
			return null;
		}

		public virtual IMessage receive()
		{
			return null;
		}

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

		#region IMessagingConnection interface properties

		public virtual System.Collections.IEnumerable ReverseMessages
		{
			get { return null; }
		}

		public virtual System.Collections.IEnumerable Messages
		{
			get { return null; }
		}

		#endregion

		#region private members
	
		protected IMessagingConnectionInfo m_info;

		/// <summary>
		/// Looked up again on every access and not cached. It reads m_info, so it needs the
		/// constructor that ran to have left a non-null info.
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
