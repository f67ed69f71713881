/*
 * Gives messaging systems a shared base in which each public send, receive and reply method locks
 * the instance, calls the abstract open, does its work through the abstract createMessage,
 * publishMessage and GetMessage members, and calls close in a finally block. Outgoing text can be
 * formatted by a named message resolver and encrypted. Encrypted text is prefixed with a marker
 * that holds the encryption name, and CheckForEncrypt removes that marker and decrypts. Connection
 * definitions live in one static thread-safe table shared by all instances. A per-thread cache
 * keeps one messaging system per id.
 */
using System;
using System.Collections;
using Swaf.Logging;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Crypto;
using System.Threading;

namespace Swaf.Messaging
{
	public abstract class MessagingSystemBase : IMessagingSystem
	{
		/// <summary>
		/// Encrypted messages take the form marker + encryption name + ']' + cipher text. Both
		/// CheckForEncrypt and the send methods depend on this layout.
		/// </summary>
		public const string MessageEncryptedIdentifier = "[Encrypted:::";

		/// <summary>
		/// Default receive wait in milliseconds, that is 30 seconds.
		/// </summary>
		int s_defaultTimeout = 30000;

		static protected IDictionary s_connectionInfoCatalog;

		static protected readonly string s_queueExpireDefault = "5 min";

		static protected string s_expireQueueOption = string.Empty;
		
		private ICryptoManager m_crypto
			= (ICryptoManager)Application.currentApp.appData["sysObjs-Crypto"];

		public abstract void beginTrans(IMessagingConnectionInfo connection);
		public abstract void rollback(IMessagingConnectionInfo connection);
		public abstract void commit(IMessagingConnectionInfo connection);
		
		/// <summary>
		/// Runs once, before the class is first used. When the $QueueExpiration$ resource is null,
		/// empty, or comes back unresolved as the literal token, the 5 min default applies, giving
		/// 'expire after 5 min no use'.
		/// </summary>
		static MessagingSystemBase()
		{
			s_connectionInfoCatalog = new ThreadSafeHashtable();

			string queueExpirationCount
				= Application.currentApp.resMgr.resolve("$QueueExpiration$");

			queueExpirationCount = (queueExpirationCount == null ||
				queueExpirationCount == string.Empty ||
				queueExpirationCount == "$QueueExpiration$") ?
				s_queueExpireDefault : queueExpirationCount;

			s_expireQueueOption = string.Format("expire after {0} no use", queueExpirationCount);
		}

		#region Utility
		public static string CheckForEncrypt(string message)
		{
			string encrypt = "none";
			return CheckForEncrypt(message, encrypt);
		}

		/// <summary>
		/// Only messages that start with the marker are changed. For '[Encrypted:::aes]XYZ', start
		/// is 13 and the ']' is found at 16, so the name is 'aes' and 'XYZ' is decrypted with it.
		/// Any other message is returned unchanged, and the encrypt argument is then not used.
		/// </summary>
		public static string CheckForEncrypt(string message, string encrypt)
		{	
				if(message.StartsWith(MessageEncryptedIdentifier))
				{
					int start1 = MessageEncryptedIdentifier.Length;
					int end1 = message.IndexOf("]", MessageEncryptedIdentifier.Length);
					if(start1 == end1)
					{
						encrypt = "";
					}
					else
					{
						encrypt = message.Substring(start1, end1 - start1);
					}
				    ICryptoManager crypto = (ICryptoManager)
					Application.currentApp.appData["sysObjs-Crypto"];
				    string newMsg = message.Substring(end1 + 1);
				    return crypto.decrypt(encrypt, newMsg);
				}
				return message;
		}

        /// <summary>
        /// The cache lives in the thread's named data slot. Each thread creates its own FlexiMap on
        /// first use and gets the same one on later calls.
        /// </summary>
        public static FlexiMap getThreadCache()
        {
            LocalDataStoreSlot cacheSlot = Thread.GetNamedDataSlot(BasicExecutor.CACHE_THREAD_SLOT_NAME);
            FlexiMap fm = (FlexiMap)Thread.GetData(cacheSlot);
            if (fm == null)
            {
                fm = new FlexiMap();
                Thread.SetData(cacheSlot, fm);
            }
            return fm;
        }

        /// <summary>
        /// A messaging system is created from the global app's MessagingSystems factory once per
        /// thread and id, then reused from the thread cache. As a result, instances obtained here
        /// are not shared across threads.
        /// </summary>
        public static IMessagingSystem getThreadSafeMessagingSystem(String messagingSystemId)
        {
            string cacheKey = "msgSys-" + messagingSystemId;
            INameAddressSupport nas = getThreadCache();
            IMessagingSystem retVal = (IMessagingSystem)nas.get(cacheKey);
            if (retVal == null)
            {
                retVal = (IMessagingSystem)Swaf.Application.globalApp.factories["MessagingSystems"]
                    .createFromNickName(messagingSystemId);
                nas.put(cacheKey, retVal);
            }
            return retVal;
        }

		#endregion

		#region Connection info catalog handling

        /// <summary>
        /// Passing null removes the definition instead of storing it. Because the table is static,
        /// a definition made through any instance is visible to all of them.
        /// </summary>
        public void defineConnection(string key, IMessagingConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
            {
                removeConnectionInfo(key);
            }
            else
            {
                s_connectionInfoCatalog[key] = connectionInfo;
            }
		}

		public static IMessagingConnectionInfo findConnectionInfo(string key)
		{
			return (IMessagingConnectionInfo)s_connectionInfoCatalog[key];
		}

        public IMessagingConnectionInfo getConnectionInfo(string key)
        {
            return findConnectionInfo(key);
		}

		/// <summary>
		/// Returns the removed definition, or null when the key was not defined.
		/// </summary>
		public IMessagingConnectionInfo removeConnectionInfo(string key) 
		{
			IMessagingConnectionInfo connectionInfo = getConnectionInfo(key);
			if (connectionInfo != null) 
			{
				s_connectionInfoCatalog.Remove(key);
			}
			return connectionInfo;
		}

		public IDictionary ConnectionDefinitions
		{
			get { return s_connectionInfoCatalog;}
		}

		#endregion

		#region Send methods
		public void send(string msgBody, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info)
		{
			send(msgBody, null, encrypt, destination, connectionName, messageProtocolFormat, info);
		}

        /// <summary>
        /// The body is formatted by the resolver registered under messageProtocolFormat. It is then
        /// encrypted unless encrypt is 'none' or no crypto manager was found. Equals is called on
        /// encrypt, so it must not be null.
        /// </summary>
        public void send(string msgBody, IDictionary messageProperties, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info)
		{

			lock (this) 
			{
				try
				{
                    open(connectionName);

					IMessageResolver mResolver = 
						(IMessageResolver)Application.currentApp.factories["MessageResolvers"].createFromNickName(messageProtocolFormat);

					string resolved = mResolver.format(msgBody, info);

					if(!encrypt.Equals("none") && m_crypto != null)
					{
						resolved = MessagingSystemBase.MessageEncryptedIdentifier + encrypt + "]" 
								+ m_crypto.encrypt(encrypt, resolved);
					}

					IMessage objM = createMessage(resolved, messageProperties);

					publishMessage(objM, destination);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					// close is in a finally here, so a failure during the send still closes the
					// connection.
					close();
				}
			}
		}

        /// <summary>
        /// Looks the definition up in the shared table and sends to its QueueName.
        /// </summary>
        public void send(string connectionKey, string msgBody, string encrypt, IDictionary messageProperties)
        {
            IMessagingConnectionInfo info = getConnectionInfo(connectionKey);
            send(msgBody, encrypt, info, messageProperties);
        }

		public void send(string msgBody, string encrypt, IMessagingConnectionInfo connectionInfo)
		{
			send(msgBody, encrypt, connectionInfo, null);
		}

        /// <summary>
        /// Unlike the name-based send, the body skips any message resolver. It is only optionally
        /// encrypted and then published to the connection's QueueName.
        /// </summary>
        public void send(string msgBody, string encrypt, IMessagingConnectionInfo connectionInfo, IDictionary messageProperties)
		{

			lock (this) 
			{
				try
				{
                    open(connectionInfo);

					string resolved = msgBody;

					if(!encrypt.Equals("none") && m_crypto != null)
					{
						resolved = MessagingSystemBase.MessageEncryptedIdentifier + encrypt + "]" 
							+ m_crypto.encrypt(encrypt, resolved);
					}

                    IMessage objM = createMessage(resolved, messageProperties);

					publishMessage(objM, connectionInfo.QueueName);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}
			}
		}

		/// <summary>
		/// No encryption here; the message is published exactly as given.
		/// </summary>
		public void send(IMessage msg, IMessagingConnectionInfo connectionInfo)
		{
			// Here open runs before the try, so close is reached only after open has returned.
			lock (this)
			{
				open(connectionInfo);
				try
				{
					publishMessage(connectionInfo, msg, connectionInfo.QueueName);
				}
				finally
				{
					close();
				}
			}
		}
		#endregion
		
		#region Send with replies methods

		public string send(string msgBody, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info, string replyDestination, string replyQueueManager)
		{
            return send(msgBody, null, encrypt, destination, connectionName, messageProtocolFormat, info, replyDestination, replyQueueManager);
		}

        /// <summary>
        /// Publishing and waiting for the reply are two separate open/close cycles. After the send,
        /// the reply is received on replyDestination by the request's correlation id with the
        /// default timeout. That nested receive takes the same lock again, which Monitor allows on
        /// the owning thread. An encrypted reply is decrypted, and an empty string is returned when
        /// no reply arrives.
        /// </summary>
        public string send(string msgBody, IDictionary messageProperties, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info, string replyDestination, string replyQueueManager)
		{

			lock (this) 
			{
                IMessage objM = null;
				string replyMsg = "";

				try
				{
                    open(connectionName);

					IMessageResolver mResolver = 
						(IMessageResolver)Application.currentApp.factories["MessageResolvers"].createFromNickName(messageProtocolFormat);

					string resolved = mResolver.format(msgBody, info);

					if(! encrypt.Equals("none") && m_crypto != null)
					{
						resolved = MessagingSystemBase.MessageEncryptedIdentifier + encrypt + "]" 
									+ m_crypto.encrypt(encrypt, resolved);
					}

					objM = createMessage(resolved, messageProperties);

					publishMessage(objM, destination, replyDestination, replyQueueManager);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}

				if (objM != null) 
				{
					IMessage reply = receive(replyDestination, connectionName, objM.GetCorrelationID());
					if (reply != null) 
					{
						replyMsg = MessagingSystemBase.CheckForEncrypt(reply.ToString());
					}
				}

				return replyMsg;
			}
		}
		#endregion

		#region receive methods
		/// <summary>
		/// Waits for the default 30 seconds.
		/// </summary>
		public IMessage receive(string source, string connectionName)
		{
			return receive(source, connectionName, s_defaultTimeout);
		}

		public IMessage receive(string source, string connectionName, int timeoutInMS)
		{
		
			lock (this) 
			{
				IMessage orgMsg = null;
                
				try
				{
                    open(connectionName);
					orgMsg = GetMessage(source, timeoutInMS);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}

				return orgMsg;
			}
		}

        public IMessage receive(string connectionKey, int timeoutInMS)
        {
            IMessagingConnectionInfo info = getConnectionInfo(connectionKey);
            return receive(info, timeoutInMS);
        }

        /// <summary>
        /// When the connection info carries a correlation id, the correlation-aware GetMessage
        /// overload is used. With a null or empty one, the plain overload reads from QueueName.
        /// </summary>
        public IMessage receive(IMessagingConnectionInfo info, int timeoutInMS)
        {

            lock (this)
            {
                IMessage orgMsg = null;

                try
                {
                    open(info);
                    if (info.CorrelationID == null || info.CorrelationID.Length == 0)
                    {
                        orgMsg = GetMessage(info, info.QueueName, timeoutInMS);
                    }
                    else
                    {
                        orgMsg = GetMessage(info, info.QueueName, info.CorrelationID, timeoutInMS);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    close();
                }

                return orgMsg;
            }
		}

		public IMessage receive(string source, string connectionName, object correlationID)
		{
			return receive(source, connectionName, correlationID, s_defaultTimeout);
		}

		public IMessage receive(string source, string connectionName, object correlationID, int timeoutInMS)
		{

			lock (this) 
			{
				IMessage orgMsg = null;

				try
				{
                    open(connectionName);
					orgMsg = GetMessage(source, correlationID, timeoutInMS);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}

				return orgMsg;
			}
		}
		#endregion

		#region reply methods
		/// <summary>
		/// The reply goes to the original message's destination, or to the given destination when
		/// that is empty, and it uses the connection info carried by the original message.
		/// </summary>
		public void reply(string msgBody, string destination, IMessage originalMessage)
		{

			lock (this) 
			{
				string replyTo = originalMessage.GetDestination();
				if(replyTo == "") 
				{
					replyTo = destination;
				}

				IMessagingConnectionInfo info = originalMessage.GetConnectionInfo();
                open(info);
				try
				{
					IMessage newMsg = createMessage(msgBody, null);
					publishReply(info, newMsg, replyTo, originalMessage);
				}
				finally
				{
					close();
				}
			}
		}
		#endregion

        /// <summary>
        /// These connection-aware overloads fall back to the older overloads that take no
        /// connection, so a subclass can override at either level.
        /// </summary>
        protected virtual IMessage GetMessage(IMessagingConnectionInfo connection, string source, int timeoutInMS)
        {
            return GetMessage(source, timeoutInMS);
        }

        protected virtual IMessage GetMessage(IMessagingConnectionInfo connection, string source, object correlationID, int timeoutInMS)
        {
            return GetMessage(source, correlationID, timeoutInMS);
        }

        #region finished bypass methods. Subclasses changed to use connection access
        protected abstract IMessage GetMessage(string source, int timeoutInMS);

        protected abstract IMessage GetMessage(string source, object correlationID, int timeoutInMS);

        protected virtual void publishMessage(IMessagingConnectionInfo connection, IMessage objMessage, string destination)
        {
            publishMessage(objMessage, destination);
        }

        protected virtual void publishMessage(IMessagingConnectionInfo connection, IMessage objMessage, string destination,
            string replyDestination, string replyConnection)
        {
            publishMessage(objMessage, destination, replyDestination, replyConnection);
        }

        protected virtual void publishReply(IMessagingConnectionInfo connection, IMessage objMessage, string destination, IMessage originalMessage)
        {
            publishReply(objMessage, destination, originalMessage);
        }

        #endregion

        #region not yet changed
        /// <summary>
        /// Each public operation calls open, then these transport members, then close, all while
        /// holding the instance lock.
        /// </summary>
        protected abstract IMessage createMessage(string msgBody, IDictionary messageProperties);

        protected abstract void open(string connectionName);

        protected abstract void open(IMessagingConnectionInfo connection);

        protected abstract void close();

        protected abstract void publishMessage(IMessage objMessage, string destination);

        protected abstract void publishMessage(IMessage objMessage, string destination, string replyDestination, string replyConnection);

        protected abstract void publishReply(IMessage objMessage, string destination, IMessage originalMessage);

        #endregion

    }
}
