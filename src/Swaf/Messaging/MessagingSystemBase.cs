/*
 * Sends, receives and replies to messages for any transport. Each public operation takes a lock on
 * the instance, calls open, delegates to the abstract transport hooks, and calls close in a
 * finally block. Bodies can be encrypted on send with a "[Encrypted:::name]" prefix, which
 * CheckForEncrypt strips and decrypts on read. Connection definitions live in a static catalog
 * shared by every instance. getThreadSafeMessagingSystem caches one instance per thread and per id
 * in thread-local storage.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using Swaf;
using Swaf.BizRule;
using Swaf.Call;
using Swaf.Container;
using Swaf.Crypto;
using Swaf.DataAccess;
using Swaf.DataAccess.Messaging;
using Swaf.Resource;
using Swaf.Security;
using NameAddress = Swaf.Container.INameAddressSupport;

namespace Swaf.Messaging
{
	public abstract class MessagingSystemBase : IMessagingSystem
	{
		#region Static Data...
		/// <summary>
		/// Marks an encrypted body; the crypto name follows it, ending at "]", and the ciphertext
		/// comes after that.
		/// </summary>
		public const string MessageEncryptedIdentifier = "[Encrypted:::";
		/// <summary>
		/// Fallback expiration, used when the resource lookup gives nothing usable.
		/// </summary>
		protected static readonly string s_queueExpireDefault;
		protected static string s_expireQueueOption = String.Empty;
		/// <summary>
		/// Static, so every subclass and instance sees the same key-to-connection map.
		/// </summary>
		protected static IDictionary s_connectionInfoCatalog = new ThreadSafeHashtable();
		#endregion

		#region Protected Abstract Interface
		/// <summary>
		/// Transaction hooks take the connection explicitly; they are not wrapped in open/close by
		/// this class.
		/// </summary>
		public abstract void beginTrans(IMessagingConnectionInfo connection);
		public abstract void rollback(IMessagingConnectionInfo connection);
		public abstract void commit(IMessagingConnectionInfo connection);
		protected abstract IMessage GetMessage(string source, int timeoutInMS);
		protected abstract IMessage GetMessage(string source, object correlationID, int timeoutInMS);
		protected abstract IMessage createMessage(string msgBody, IDictionary messageProperties);
		protected abstract void open(string connectionName);
		protected abstract void open(IMessagingConnectionInfo connection);
		protected abstract void close();
		protected abstract void publishMessage(IMessage objMessage, string destination);
		protected abstract void publishMessage(IMessage objMessage, string destination, string replyDestination, string replyConnection);
		protected abstract void publishReply(IMessage objMessage, string destination, IMessage originalMessage);
		#endregion

		#region Constructor...
		public MessagingSystemBase()
		{
		}
		/// <summary>
		/// Runs once per type before first use. It needs Application.currentApp and its resource
		/// manager to be available by then.
		/// </summary>
		static MessagingSystemBase()
		{
			s_queueExpireDefault = "5 min";
			string theString = Application.currentApp.resMgr.resolve("$QueueExpiration$");
			// An unresolved token comes back as itself, so that case is treated like null or
			// empty. Example: "10 min" gives "expire after 10 min no use"; "$QueueExpiration$"
			// gives "expire after 5 min no use".
			theString = ((theString==null) 
				|| theString == string.Empty
				|| theString =="$QueueExpiration$") ? s_queueExpireDefault : theString;
			s_expireQueueOption = string.Format("expire after {0} no use", theString);
		}
		#endregion

		#region Static Methods (No Instances needed)...

		/// <summary>
		/// Decrypts a marked message, or returns it unchanged if it lacks the prefix.
		/// </summary>
		public static string CheckForEncrypt (string message)
		{
			string encrypt = "none";
			return CheckForEncrypt(message, encrypt);
		}

		public static string CheckForEncrypt (string message, string encrypt)
		{
			// Parses "[Encrypted:::abc]payload": index1 is 13, the length of the prefix, and
			// index2 is 16, the position of "]". encrypt becomes "abc" and "payload" is decrypted
			// with it. "[Encrypted:::]payload" gives an empty crypto name. The encrypt argument is
			// overwritten whenever the prefix is present.
			if (message.StartsWith(MessageEncryptedIdentifier)) 
			{
				int index1 = MessageEncryptedIdentifier.Length;
				int index2 = message.IndexOf("]", MessageEncryptedIdentifier.Length);
				if (index1==index2)
					encrypt="";
				else
					encrypt=message.Substring(index1, index2-index1);
                
				// The crypto manager is looked up on each call rather than taken from m_crypto,
				// because this method is static.
				ICryptoManager cMgr = 
					(ICryptoManager)Application.currentApp.appData["sysObjs-Crypto"];
                
				string text = message.Substring(index2+1);
                
				return cMgr.decrypt (encrypt,text);
			}
			else
				return message;
		}

		/// <summary>
		/// Lazily creates one FlexiMap per thread in the named slot, so later calls on the same
		/// thread get the same map.
		/// </summary>
		public static FlexiMap getThreadCache ()
		{
			LocalDataStoreSlot slot = Thread.GetNamedDataSlot(BasicExecutor.CACHE_THREAD_SLOT_NAME);
			FlexiMap cache = (FlexiMap) Thread.GetData(slot);
			if (cache == null) 
			{
				cache = new FlexiMap();
				Thread.SetData(slot, cache);
			}
			Debug.Assert(cache != null);
			return cache;
		}

		/// <summary>
		/// Reuses a per-thread instance keyed "msgSys-" plus the id. It builds one through the
		/// global app's "MessagingSystems" factory only on the first call per thread. Different
		/// threads therefore get separate instances.
		/// </summary>
		public static IMessagingSystem getThreadSafeMessagingSystem(string messagingSystemId)
		{
			Debug.Assert(messagingSystemId != null);
			string msgSysCacheId = "msgSys-" + messagingSystemId; 
			INameAddressSupport cache = getThreadCache();
			IMessagingSystem messagingSystem
				= (IMessagingSystem) cache.get(msgSysCacheId);
			if (messagingSystem == null)
			{
				messagingSystem
					= (IMessagingSystem)Application.globalApp.factories["MessagingSystems"].createFromNickName (messagingSystemId);
				cache.put(msgSysCacheId, messagingSystem);
			}
			Debug.Assert(messagingSystem != null);
			return messagingSystem;
		}
		#endregion
		/// <summary>
		/// Default receive timeout in milliseconds (30 seconds), used by overloads that take no
		/// timeout and by the reply wait in send/receive.
		/// </summary>
		int s_defaultTimeout = 30000;
		/// <summary>
		/// Captured when the instance is built; if it is null, the send methods skip encryption and
		/// send plain text.
		/// </summary>
		ICryptoManager m_crypto = (ICryptoManager) Application.currentApp.appData["sysObjs-Crypto"];
		#region Connection Info Methods...
		/// <summary>
		/// Passing null removes the key instead of storing null.
		/// </summary>
		public void defineConnection(string key, IMessagingConnectionInfo connectionInfo)
		{
			Debug.Assert(key != null);
			
			if (connectionInfo == null)
				removeConnectionInfo(key);
			else
				s_connectionInfoCatalog[key] = connectionInfo;
		}
		public static IMessagingConnectionInfo findConnectionInfo(string key)
		{
			Debug.Assert(key != null);
			
			return (IMessagingConnectionInfo) s_connectionInfoCatalog[key];
		}
		public IMessagingConnectionInfo getConnectionInfo(string key)
		{
			return findConnectionInfo(key);
		}
		/// <summary>
		/// Returns the removed definition, or null if the key was not present.
		/// </summary>
		public IMessagingConnectionInfo removeConnectionInfo(string key)
		{
			Debug.Assert(key != null);
			
			IMessagingConnectionInfo info = getConnectionInfo(key);
			if (info != null)
				s_connectionInfoCatalog.Remove(key);
			return info;
		}
		/// <summary>
		/// Exposes the live static catalog, so changes made through it affect every instance.
		/// </summary>
		public IDictionary ConnectionDefinitions
		{
			get
			{
				return s_connectionInfoCatalog;
			}
		}
		#endregion
		#region Send methods
		/// <summary>
		/// Same as the full overload, with no message properties.
		/// </summary>
		public void send(string msgBody, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info)
		{
			send (msgBody, null, encrypt, destination, connectionName, messageProtocolFormat, info);
		}
		/// <summary>
		/// Order: open the named connection, build the resolver chosen by messageProtocolFormat,
		/// format the body with info, optionally encrypt, create the message, publish it. close
		/// runs even if a step throws, and the exception still propagates. encrypt is compared by
		/// value, so it must not be null. "none" sends the formatted body as is.
		/// </summary>
		public void send(string msgBody, IDictionary messageProperties, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info)
		{
			lock (this)
			{
				try
				{
					open(connectionName);
					IMessageResolver msgResolver = (IMessageResolver) Application.currentApp.factories["MessageResolvers"].createFromNickName ( messageProtocolFormat ) ;
					string msgBodyToReply = msgResolver.format(msgBody, info);
					// Encrypted form: prefix + name + "]" + ciphertext, the layout CheckForEncrypt
					// parses.
					if (!encrypt.Equals("none") && m_crypto != null)
					{
						msgBodyToReply = MessageEncryptedIdentifier
							+encrypt+"]"+m_crypto.encrypt(encrypt,msgBodyToReply );
					}
					IMessage queueMsg = createMessage(msgBodyToReply, messageProperties);
					publishMessage(queueMsg, destination);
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
		/// Resolves the key through the static catalog; an unknown key yields a null connection.
		/// </summary>
		public void send(string connectionKey, string msgBody, string encrypt, IDictionary messageProperties)
		{
			send(msgBody, encrypt, getConnectionInfo(connectionKey), messageProperties);
		}
		public void send(string msgBody, string encrypt, IMessagingConnectionInfo connectionInfo)
		{
			send(msgBody, encrypt, connectionInfo, null);
		}
		/// <summary>
		/// Unlike the named-connection overload, the body is not passed through a message resolver.
		/// It goes to connectionInfo.QueueName after optional encryption.
		/// </summary>
		public void send(string msgBody, string encrypt, IMessagingConnectionInfo connectionInfo, IDictionary messageProperties)
		{
			lock (this)
			{
				try
				{
					open(connectionInfo);
					string msgBodyToQueue = msgBody;
					if (!encrypt.Equals("none") && m_crypto != null)
					{
						msgBodyToQueue = MessageEncryptedIdentifier
							+encrypt+"]"+m_crypto.encrypt(encrypt,msgBodyToQueue ); 
					}
					IMessage queueMsg = createMessage(msgBodyToQueue, messageProperties);
					publishMessage(queueMsg, connectionInfo.QueueName);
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
		/// Publishes an already-built message without encryption. open is called before the try, so
		/// close runs only if open succeeded.
		/// </summary>
		public void send(IMessage msg, IMessagingConnectionInfo connectionInfo)
		{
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
		#region Send/Receive methods
		/// <summary>
		/// Same as the full send/receive overload, with no message properties.
		/// </summary>
		public string send(string msgBody, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info, string replyDestination, string replyQueueManager)
		{
			return send (msgBody, null, encrypt, destination, connectionName, messageProtocolFormat, info, replyDestination, replyQueueManager);
			
		}
		/// <summary>
		/// Publishes with reply routing, closes the connection, then waits on replyDestination for
		/// a message matching the sent message's correlation ID. The reply is decrypted if marked.
		/// Returns "" when no reply arrives within the default timeout.
		/// </summary>
		public string send(string msgBody, IDictionary messageProperties, string encrypt, string destination, string connectionName, string messageProtocolFormat, INameAddressSupport info, string replyDestination, string replyQueueManager)
		{
			lock (this)
			{
				string response = "";
				IMessage queueMsg = null;
				try
				{
					//send request
					open(connectionName);
					IMessageResolver msgResolver = (IMessageResolver) Application.currentApp.factories["MessageResolvers"].createFromNickName ( messageProtocolFormat ) ;
					string msgBodyToReply = msgResolver.format(msgBody, info);
					if (!encrypt.Equals("none") && m_crypto != null)
					{
						msgBodyToReply = MessageEncryptedIdentifier
							+encrypt+"]"+m_crypto.encrypt(encrypt,msgBodyToReply );
					}
					queueMsg = createMessage(msgBodyToReply, messageProperties);
					publishMessage(queueMsg, destination, replyDestination, replyQueueManager );

				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}
				//wait for response
				if (queueMsg != null) 
				{
					// The nested receive locks this again; C# locks are reentrant, so the same
					// thread does not block itself.
					IMessage responseMsg = receive(replyDestination, connectionName, queueMsg.GetCorrelationID());
					if (responseMsg != null)
						response = CheckForEncrypt(responseMsg.ToString());
				}
				return response; 
			}
		}
		#endregion
		#region Receive Methods...
		public IMessage receive(string source, string connectionName)
		{
			return receive(source, connectionName, s_defaultTimeout);
		}
		/// <summary>
		/// Receives from a named source over a named connection, waiting up to timeoutInMS.
		/// </summary>
		public IMessage receive(string source, string connectionName, int timeoutInMS)
		{
			IMessage message = null;
			lock (this)
			{
				try
				{
					open(connectionName);
					message = GetMessage(source, timeoutInMS);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}
				return message; 
			}
		}
		public IMessage receive(string connectionKey, int timeoutInMS)
		{
			return receive(getConnectionInfo(connectionKey), timeoutInMS);
		}
		/// <summary>
		/// A null or empty CorrelationID takes the next message on QueueName; otherwise only a
		/// matching message is fetched. Both go through the connection-aware virtual overloads.
		/// </summary>
		public IMessage receive(IMessagingConnectionInfo info, int timeoutInMS)
		{
			IMessage message = null;
			lock (this)
			{
				try
				{
					open(info);
					if (info.CorrelationID == null
						|| info.CorrelationID.Length == 0)
						message = GetMessage(info, info.QueueName, timeoutInMS);
					else
						message = GetMessage(info, info.QueueName, info.CorrelationID, timeoutInMS);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}
				return message; 
			}
		}
		public IMessage receive(string source, string connectionName, object correlationID)
		{
			return receive(source, connectionName, correlationID, s_defaultTimeout);
		}
		/// <summary>
		/// Correlated receive over a named connection; the correlation ID is passed through to the
		/// transport as is.
		/// </summary>
		public IMessage receive(string source, string connectionName, object correlationID, int timeoutInMS)
		{
			IMessage message = null;
			lock (this)
			{
				try
				{
					open(connectionName);
					message = GetMessage(source, correlationID, timeoutInMS);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					close();
				}
				return message;  
			}
		}
		#endregion
		#region Reply methods
		/// <summary>
		/// The reply goes to the original message's destination. destination is used only when that
		/// is exactly "", not when it is null. The connection comes from the original message, and
		/// the body is sent unencrypted and without properties.
		/// </summary>
		public void reply(string msgBody, string destination, IMessage originalMessage)
		{
			lock (this)
			{
				string msgDest = originalMessage.GetDestination();
				if (msgDest=="")
					msgDest = destination;
				IMessagingConnectionInfo connectionInfo = originalMessage.GetConnectionInfo ();
				open(connectionInfo);
				try
				{
					IMessage queueMsg = createMessage(msgBody, null);
					publishReply(connectionInfo, queueMsg, msgDest, originalMessage);
				}
				finally
				{
					close();
				}
			}
		}
		 
		#endregion

		/// <summary>
		/// The connection-aware hooks below by default drop the connection and call the abstract
		/// overloads. A subclass can override them to use the connection.
		/// </summary>
		protected virtual IMessage GetMessage(IMessagingConnectionInfo connection, string source, int timeoutInMS)
		{
			return GetMessage (source, timeoutInMS) ;
		}
		protected virtual IMessage GetMessage(IMessagingConnectionInfo connection, string source, object correlationID, int timeoutInMS)
		{
			return GetMessage (source, correlationID, timeoutInMS) ;
		}
		protected virtual void publishMessage(IMessagingConnectionInfo connection, IMessage objMessage, string destination)
		{
			publishMessage (objMessage, destination);
		}
		protected virtual void publishMessage(IMessagingConnectionInfo connection, IMessage objMessage, string destination, string replyDestination, string replyConnection)
		{
			publishMessage (objMessage, destination, replyDestination, replyConnection);
		}
		protected virtual void publishReply(IMessagingConnectionInfo connection, IMessage objMessage, string destination, IMessage originalMessage)
		{
			publishReply (objMessage, destination, originalMessage) ;
		}
	}
}
