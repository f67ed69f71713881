using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;	// for XmlReader

using Swaf;
using Swaf.Call;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Crypto;
using Swaf.Logging;

namespace Swaf.Messaging
{
	/// <summary>
	/// A MessagingProvider that exposes messages to callback functions
	/// </summary>
	public class MessagingListener : IMessagingListener
	{
		/// <summary>Attributes of an observed queue</summary>
		protected class ObserverInfo
		{
			/// <summary>Initializes a new instance of the <see cref="ObserverInfo"/> class</summary>
			/// <param name="obs">An observing function</param>
			/// <param name="formatter">A message formatter</param>
			/// <param name="providesResult">The observing function returns a result</param>
			/// <param name="matchPattern">An observing pattern</param>
			public ObserverInfo(ICall obs, string formatter, bool providesResult, string matchPattern, string encryptResults)
			{
				Observer = obs;
				Formatter = formatter;
				ProvidesResult = providesResult;
				MatchPattern = matchPattern;
				EncryptResults = encryptResults;
			}
			/// <summary>The observing function</summary>
			public ICall Observer;
			/// <summary>Name of the message formatter to use for observations on this queue</summary>
			public string Formatter;
			/// <summary>Does the observer return a result</summary>
			public bool ProvidesResult;
			/// <summary>The observing pattern</summary>
			public string MatchPattern;
			/// <summary>Encryption algorithm to use with responses</summary>
			public string EncryptResults;
			public bool MessageStringOnly = false;
		}

        
		// Instance variables
        /// <summary>A reference to the message delivery system</summary>
		protected IMessagingSystem m_msgSys;
		/// <summary>Queue name to observe</summary>
		protected string m_queueName;
		/// <summary>The name of the Queue Manager connection to use for observation work</summary>
		protected string m_connection;
		/// <summary>Queue name that is the destination for messages that cause an exception in processing</summary>
		protected string m_processingFailureQueue;
		/// <summary>Queue name for keeping an archival record of messages</summary>
		protected string m_historyQueueName;
		/// <summary>Array of observers and their handling information</summary>
		protected IList m_observers;
		/// <summary>The observers designated as the default observer</summary>
		protected ObserverInfo m_defaultObserver;
		/// <summary>A cache of the configured connection information for this listener</summary>
		protected IMessagingConnectionInfo m_connectionInfo = null;
		/// <summary>Initializes a new instance of the <see cref="MessagingListener"/> class</summary>
		/// <param name="msgSys">A messaging system implmentation</param>
		/// <param name="queueName">Name of the queue being observed</param>
		/// <param name="connection">Name of the messaging connection resource</param>
		/// <param name="processingFailureQueue"><see cref="IMessagingSystem.send(string,string,string,string,string,INameAddressSupport,bool)" /></param>
		/// <param name="historyQueue">Queue name for keeping archival information</param>
		public MessagingListener(IMessagingSystem msgSys, string queueName, string connection,
			string processingFailureQueue, string historyQueue)
		{
			m_msgSys = msgSys;
			m_queueName = queueName;
			m_historyQueueName = historyQueue;
			m_connection = connection;
			m_processingFailureQueue = processingFailureQueue;
			m_observers = new ArrayList();
			// Looked up once under "Messaging." plus the connection name and shared by every call
			// below, so its QueueName must be reset before each use. A stored value of another
			// type makes this cast throw.
			m_connectionInfo = (QueueConnectionInfo)Application.currentApp.appData.get("Messaging." + connection) ;
			Debug.Assert(m_msgSys != null);
		}

		/// <summary>
		/// Add an observer function that watches activites on the messaging system
		/// </summary>
		/// <param name="callback"><see cref="addObserver"/></param>
		/// <param name="formatter"><see cref="addObserver"/></param>
		/// <param name="providesReplyContent"><see cref="addObserver"/></param>
		/// <param name="matchPattern"><see cref="addObserver"/></param>
		/// <param name="encryptResults">A value of the IMessagingWcfProxyPartner.REPLY_ACTION_HEADER_NAME message header that establishes the encryption algorithm to use on the reply value. If the string has a length then the algorithm named in the string will be used and the value [Encrypted:::Algorithim_Name] will be inserted before the results of the reply. If not set or an empty string, messages will not be encrypted.</param>
		/// <param name="isDefault">Is this observer the default observer</param>
        public void addObserver(ICall callback, string formatter, bool providesReplyContent, string matchPattern, string encryptResults, bool isDefault)
		{
			ObserverInfo info = new ObserverInfo(callback, formatter, providesReplyContent, matchPattern, encryptResults);
            m_observers.Add(info);
			if(isDefault) m_defaultObserver = info;
		}

		/// <summary>
		/// Remove an observer function. This currently has no effect.
		/// </summary>
		/// <param name="callback"><see cref="removeObserver"/></param>
		public void removeObserver(ICall callback)
		{
		}

		/// <summary>Retrieve and process the next message in the queue for this listener</summary>
		/// <returns><see cref="processSingleMessage"/></returns>
		public bool processSingleMessage()
		{
			try
			{
				// Wait one second by default. An unresolved macro comes back as its own text, and
				// a non-numeric value keeps the default.
				int waitSeconds = 1;
				string msgWait = Application.currentApp.resMgr.resolve("$MessageTimeoutInterval$");
				if(!msgWait.Equals("$MessageTimeoutInterval$"))
				{
					try
					{
						waitSeconds = int.Parse(msgWait);
					}
					catch (Exception)
					{
					}
				}

				// Reset on every pass because the history send below points the shared connection
				// info at the history queue.
				m_connectionInfo.QueueName = m_queueName;
				// The receive, the history copy and any same-manager reply share this transaction.
				// doMessageProcessingWork commits or rolls it back, and the empty-queue path rolls
				// it back here.
				m_msgSys.beginTrans(m_connectionInfo);
				IMessage msg = null;
				try
				{
					// A failed receive is only logged, so it is handled like an empty queue:
					// rollback and return false.
					msg = m_msgSys.receive(m_connectionInfo, waitSeconds);
				}
				catch (Exception e)
				{
					Debug.WriteLine(e.ToString());
				}
				if (msg != null)
				{
					// Process the message
					if(!m_historyQueueName.Equals(string.Empty))
					{
						// A failed archive copy is logged and does not stop processing of the
						// message.
						try
						{
							m_connectionInfo.QueueName = m_historyQueueName;
							m_msgSys.send(msg, m_connectionInfo);
						}
						catch(Exception e)
						{
							Debug.WriteLine(string.Format("Exception writing to history queue {0}. {1}", m_historyQueueName, e.ToString()));
						}
					}
					// True means a message was taken, not that it was handled without error;
					// failures go to the failure queue instead.
					doMessageProcessingWork(msg);
					return true;
				}
				else
				{
					try
					{
						m_msgSys.rollback(m_connectionInfo);
					}
					catch (Exception e)
					{
						Debug.WriteLine(e.ToString());
					}
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.ToString());
			}
			return false;
		}

        /// <summary>Call this function when the <c>IMessage</c> object returned from a call to 
        /// <c>MessagingListener.processMessage</c> is no longer needed.</summary>
        /// <param name="rc">The results of message processing</param>
        public void messageProcessingComplete(IResults rc)
        {
			if(rc != null)
			{
			}
        }

		/// <summary>Evaluates an incoming message and sends it to the cached observing callback functions, or forwards it to a defined default</summary>
		/// <param name="msg">The message to process</param>
		/// <remarks><para>If an exception is encountered while attempting to send to the observer, the provided message and exception information
		/// are forwarded to a define processing failure queue.</para></remarks>
		internal void doMessageProcessingWork(IMessage msg)
		{
			BasicResults mpResults = new BasicResults();
			object observerResult = null;
			string msgText = msg.ToString();
			bool isRuleMessage = false;
			// Look at this message and see if it matches any of our observers
			bool noMatches = false;
			bool exceptionOccurred = false;
			// "none" means no encryption throughout this method.
			string encryptionAlgorithm = "none";
			Exception exInfo = null;
			try
			{
				// Rule messages go straight to the rule manager and skip the observers, the
				// default observer and the failure queue.
				if (msgText.StartsWith(MessagingRuleMgrCall.RuleMessageIdentifier))
				{
					isRuleMessage = true;
					IResults tmpResults = null;
					tmpResults = ((ISimpleRuleExecutor)Application.currentApp.ruleMgr).execute(msgText);
					mpResults = new BasicResults(tmpResults.CallResults, tmpResults.ExceptionInfo);
					encryptionAlgorithm = msg.EncryptedInfo();
				}
				else
				{
					// No immediate match to a rule name
					foreach (ObserverInfo info in m_observers)
					{
						try
						{
							// The last observer whose setting is not "none" or empty decides the
							// value. A null EncryptResults throws here and is recorded as that
							// observer's failure.
							encryptionAlgorithm = (info.EncryptResults.Equals("none") || info.EncryptResults.Length == 0)?encryptionAlgorithm:info.EncryptResults;
							bool ruleMatch = true;
							// An observer with no pattern matches every message.
							if(info.MatchPattern != null) ruleMatch = Application.currentApp.resMgr.matches(info.MatchPattern, msgText).Success;
							if(ruleMatch)
							{
								observerResult = tryToCallObserver(info, msg);
							}
							// Result-providing observers add one entry each, null when unmatched,
							// so result positions follow observer order.
							if(info.ProvidesResult) mpResults.add(ruleMatch?observerResult:null, null);
							// Despite its name, this flag turns true once any observer matched and
							// stays true.
							noMatches = noMatches?true:ruleMatch;
						}
						catch(Exception e)
						{
							// Only the last exception is kept for the log entry, though every
							// failure is added to the results.
							exInfo = e;
							if(info.ProvidesResult) mpResults.add(null, e);
							exceptionOccurred = true;
						}
					}
					// The default observer runs only when no observer matched.
					if (!noMatches)
					{
						if (m_defaultObserver != null)
						{
							try
							{
								observerResult = tryToCallObserver(m_defaultObserver, msg);
								if(m_defaultObserver.ProvidesResult) mpResults.add(observerResult, null);
							}
							catch(Exception e)
							{
								exInfo = e;
								if(m_defaultObserver.ProvidesResult) mpResults.add(null, e);
								exceptionOccurred = true;
							}
						}
						else
						{
							// Without a default observer, an unmatched message is treated as a
							// failure and sent to the failure queue.
							exceptionOccurred = true;
							//no matches - no results
						}
					}
					if(exceptionOccurred)
					{
						// The new id ties the log entry to the failure-queue record.
						string messageID = Guid.NewGuid().ToString();
						string source = msg.MessageSource;
						string messageText = string.Format("<FailedMessage messageID='{0}' messageSource='{1}'>{2}</FailedMessage>", 
							messageID, source, msg.MessageText);
						Application.currentApp.Log.println(LoggingLevels.High, "Exception processing message {0} from {1}. {2}", 
							messageID, source, exInfo != null ? exInfo.ToString() : "No observer matched the message");
						m_msgSys.send(messageText, "none", m_processingFailureQueue, m_connection, "Text", new FlexiMap());
					}
				}
				// Deal with a reply if one is desired
				if (msg.HasReply())
				{
					string replyMsg = "";
					// With zero results the reply is an empty string; one or more results give the
					// same XML.
					if (mpResults.numberOfResults == 1)
					{
						replyMsg = mpResults.getXml();
					}
					else if (mpResults.numberOfResults > 1)
						replyMsg = mpResults.getXml();
					// Encryption applies to rule and observer replies. The output is "[Encrypted:::" plus
					// the algorithm name plus "]", then the ciphertext.
					if(!encryptionAlgorithm.Equals("none")) replyMsg = "[Encrypted:::" + encryptionAlgorithm + "]" + ((ICryptoManager)(Application.currentApp.appData["sysObjs-Crypto"])).encrypt(encryptionAlgorithm, replyMsg);
					IMessagingConnectionInfo returnAddress = msg.GetConnectionInfo();
					// A separate transaction is needed only when the reply goes to a different
					// queue manager or host. Otherwise the reply rides on the receive transaction
					// committed below.
					bool useNewTxn = !(returnAddress.QueueManager.Equals(m_connectionInfo.QueueManager) && returnAddress.HostName.Equals(m_connectionInfo.HostName));
					if (useNewTxn)
					{
						m_msgSys.beginTrans(returnAddress);
					}
					m_msgSys.reply(replyMsg, msg.GetDestination(), msg);
					if(useNewTxn)
					{
						try
						{
							// A failed reply commit is only logged; the received message is still
							// committed.
							m_msgSys.commit(returnAddress);
						}
						catch(Exception e)
						{
							Debug.WriteLine(e.ToString());
						}
					}
				}
				// Committed after the reply so that a same-manager receive and reply succeed or
				// fail together.
				m_msgSys.commit(m_connectionInfo);
			}
			catch(Exception e)
			{
				try
				{
					Application.currentApp.Log.println("Unable to process message in MessageListener for queue",
						msg.GetConnectionInfo().QueueName);
				}
				catch(Exception){}
				// Any failure rolls back the receive transaction. An exception from this rollback
				// propagates to the caller.
				m_msgSys.rollback(m_connectionInfo);
			}
		}

		/// <summary>
		/// Call an observer that is watching the given queue
		/// </summary>
		/// <param name="info">Information about observer to send a message to</param>
		/// <param name="msg">The message to deliver to the observer</param>
		/// <returns>The result from an observer function</returns>
		private object tryToCallObserver(ObserverInfo info, IMessage msg)
		{
			// Call the associated callback
			object result = null;
			string msgText = msg.ToString();
			// An observer that cannot take the IMessage (a reflection failure, also inside the rule
			// it calls) gets the message text, from then on only the text. Any other exception is
			// the observer's own failure and is passed on.
			if(!info.MessageStringOnly)
			{
				try
				{
					result = info.Observer.call(new object[] {msg});
				}
				catch(Exception e)
				{
					Exception cause = e;
					while(cause != null && !(cause is Cmn.ReflectionException))
						cause = cause.InnerException;
					if(cause == null)
						throw;
					result = info.Observer.call(new object[] {msgText});
					info.MessageStringOnly = true;
				}
			}
			else
			{
				result = info.Observer.call(new object[] {msgText});
			}
			IResults rcc = result as IResults;
			// An IResults carrying an exception is rethrown so the caller records it as this
			// observer's failure.
			if(rcc != null) {if(rcc.ExceptionInfo != null) throw rcc.ExceptionInfo;}
			return result;
		}
	}

	/// <summary>
	/// Attributes of a received message
	/// </summary>
	public class MessagingListenerMessageInfo
	{
		/// <summary>MessagingListener member that received a message</summary>
		public MessagingListener Listener;
		/// <summary>The message received</summary>
		public IMessage Msg;
		/// <summary>Initializes a new instance of the <see cref="MessagingListener"/> class.</summary>
		/// <param name="listener">An instance of the messaging listener that received the message</param>
		/// <param name="msg">The message received by the messaging listener</param>
		public MessagingListenerMessageInfo(MessagingListener listener, IMessage msg)
		{
			Listener = listener;
			Msg = msg;
		}
	}

	/// <summary>A simple rule to route a message to its proper destination</summary>
	public class MessagingListenerMessageProcessingRule
	{
		/// <summary>Process a message received from the <c>MessagingListener</c> framework</summary>
		/// <param name="app">The running application will sniff out the appropriate message destination</param>
		/// <param name="context">The calling context</param>
		/// <param name="info">Information on the received message</param>
		public void messagingListenerProcessMessage(IApplication app, IRuleContext context, MessagingListenerMessageInfo info)
		{
			info.Listener.doMessageProcessingWork(info.Msg);
		}
	}
}
