/*
 * Takes one message at a time off a queue inside a messaging transaction and dispatches it.
 * Dispatch goes either to the rule manager, when the text starts with the rule identifier, or to
 * the registered observers filtered by pattern, falling back to a default observer. Observer
 * results are gathered into a BasicResults that becomes the reply, encrypted if an observer or the
 * message asks for it. Failed handling is logged and copied as a FailedMessage to the failure
 * queue. processSingleMessage opens the transaction that doMessageProcessingWork later commits or
 * rolls back, and both share and rewrite m_connectionInfo's QueueName.
 */
using System;
using System.Collections;
using Swaf;
using Swaf.Call;
using Swaf.Container;
using Swaf.Crypto;
using Swaf.Logging;
using Swaf.Exceptions;
using Swaf.Messaging;
using Swaf.BizRule;

namespace Swaf.Messaging
{
	public class MessagingListener : IMessagingListener
	{
		protected IMessagingSystem m_msgSys;
		protected string m_queueName;
		protected string m_connection;
		protected string m_processingFailureQueue;
		protected string m_historyQueueName;
		protected IList m_observers;
		protected ObserverInfo m_defaultObserver;

		protected IMessagingConnectionInfo m_connectionInfo;

		/// <summary>
		/// Registration record per observer; MessageStringOnly starts false and is switched on by
		/// tryToCallObserver once the observer rejects an IMessage.
		/// </summary>
		protected class ObserverInfo
		{
			public ICall Observer;
			public string Formatter;
			public bool ProvidesResult;
			public string MatchPattern;
			public string EncryptResults;
            public bool MessageStringOnly;

			public ObserverInfo(
				ICall obs, 
				string formatter, 
				bool providesResult, 
				string matchPattern,
				string encryptResults
				)
			{
				Observer = obs;
				Formatter = formatter;
				ProvidesResult = providesResult;
				MatchPattern = matchPattern;
				EncryptResults = encryptResults;
			}
		}

		public MessagingListener(IMessagingSystem msgSys,
			string queueName, 
			string connection,
			string processingFailureQueue, 
			string historyQueue)
		{
			m_msgSys = msgSys;
			m_queueName = queueName;
			m_historyQueueName = historyQueue;
			m_connection = connection;
			m_processingFailureQueue = processingFailureQueue;
			m_observers = new ArrayList();
			// The connection name picks the entry in application data, so "Orders" reads key
			// "Messaging.Orders"; this one object is reused for every receive, send and commit.
			m_connectionInfo = (QueueConnectionInfo)((INameAddressSupport)Application.currentApp.appData).get("Messaging." + connection);
		}

		/// <summary>
		/// Observers are kept in the order added and notified in that order; a later isDefault call
		/// replaces the earlier default, which also stays in the list.
		/// </summary>
		public void addObserver(ICall callback, string formatter, 
			bool providesReplyContent, 
			string matchPattern,
			string encryptResults, // either "none" or a key of crypto manager
			bool isDefault)
		{
			ObserverInfo info = new ObserverInfo(callback, formatter, providesReplyContent, matchPattern, encryptResults);
			m_observers.Add(info);
			if (isDefault)
			{
				m_defaultObserver = info;
			}
		}

		public void removeObserver(ICall callback)
		{
		}

		/// <summary>
		/// Returns true only when a message was received and its processing returned; no message, a
		/// timeout or any escaping exception gives false.
		/// </summary>
		public bool processSingleMessage()
		{
			try
			{
				int timeOut = 1;
				string timeOutVal = Swaf.Application.currentApp.resMgr.resolve("$MessageTimeoutInterval$");
				// resolve hands back the macro text unchanged when it is undefined, so this test
				// detects an unset value; "5" gives 5, while unparsable text keeps the default of
				// 1.
				if (!timeOutVal.Equals("$MessageTimeoutInterval$"))
				{
					try
					{
						timeOut = Int32.Parse(timeOutVal);
					}
					catch (Exception)
					{}
				}
				// Reset on every call because the history copy below points the shared connection
				// info at the history queue.
				m_connectionInfo.QueueName = m_queueName;

				// Set up for memory safe transactions
				m_msgSys.beginTrans(m_connectionInfo);

				// Try Just one message.
				IMessage msg = null;
				try
				{
					// A receive that throws is treated the same as an empty queue.
					msg = m_msgSys.receive(m_connectionInfo, timeOut);
				}
				catch (Exception)
				{}

				// who knows what may have happened.. some things are may only exist for the host process lifetime.
				// Do protected message handling
				if (msg != null)
				{
					// Record message in history queue?
					if (!m_historyQueueName.Equals(string.Empty))
					{
						try
						{
							// A failed history copy is ignored and does not stop processing of the
							// message.
							m_connectionInfo.QueueName = m_historyQueueName;
							m_msgSys.send(msg, m_connectionInfo);
						}
						catch (Exception)
						{}
					}

					// Let any exceptions here escape.
					doMessageProcessingWork(msg);
					return true;
				}

				// cancel memory transaction
				try
				{
					// With no message, the transaction opened above is closed here instead of by
					// doMessageProcessingWork.
					m_msgSys.rollback(m_connectionInfo);
				}
				catch (Exception)
				{}
			}
			catch (Exception)
			{}
			return false;
		}

		public void messageProcessingComplete(IResults rc)
		{
		}

        /// <summary>
        /// Owns the end of the transaction begun by the caller: it commits after replying and rolls
        /// back if anything in its outer try throws; it is also reached through
        /// MessagingListenerMessageProcessingRule.
        /// </summary>
        internal void doMessageProcessingWork(IMessage msg)
        {
            // Our first believe candidate: the result of callbacks.
            BasicResults rc = new BasicResults();
            object currentObsReturnVal = null;
            string msgText = msg.ToString();

            // for crypto purposes.
            bool doingRuleFromMessage = false;
            bool weProcessedIt = false;
            bool doneProcessingWithProblems = false;
            // Stays "none" unless set; among observers the last one with a non-"none" option wins,
            // so options "none", "keyA", "keyB" give "keyB".
            string encryptOption = "none";
            Exception gotMsgProcessException = null;

            try
            {
                // Check to see if we should do message driven rule execution.
                if (msgText.StartsWith(MessagingRuleMgrCall.RuleMessageIdentifier))
                {
                    doingRuleFromMessage = true;
                    IResults singleRC = null;
                    // The whole message text is handed to the rule manager, and the reply reuses
                    // that call's results and exception info.
                    singleRC = Application.currentApp.ruleMgr.execute(msgText);
                    rc = new BasicResults(singleRC.CallResults, singleRC.ExceptionInfo);
                    encryptOption = msg.EncryptedInfo();
                }
                else
                {
                    // Do listener notifications.
                    foreach (ObserverInfo info in m_observers)
                    {
                        bool shouldNotify = true;
                        try
                        {
                            encryptOption = (info.EncryptResults.Equals("none")) ? encryptOption : info.EncryptResults;

                            // Determine if we do the callback based on a pattern
                            if (info.MatchPattern != null)
                            {
                                // A null pattern means the observer is always notified.
                                shouldNotify = Swaf.Application.currentApp.resMgr.matches(info.MatchPattern, msgText).Success;
                            }

                            // In this case do the callback
                            if (shouldNotify)
                            {
                                currentObsReturnVal = tryToCallObserver(info, msg);
                            }

                            // Add to our result collector
                            if (info.ProvidesResult)
                            {
                                // A result-providing observer adds an entry even when skipped, as
                                // null, so the reply holds one entry per such observer.
                                rc.add((shouldNotify) ? currentObsReturnVal : null, null);
                            }
                            // Sticky: once any observer is notified, the default observer is not
                            // used.
                            weProcessedIt = (weProcessedIt) ? true : shouldNotify;
                        }
                        catch (Exception e)
                        {
                            // One observer's failure does not stop the rest; only the last
                            // exception is kept for the log line.
                            gotMsgProcessException = e;
                            if (info.ProvidesResult)
                            {
                                rc.add(null, e);
                            }
                            doneProcessingWithProblems = true;
                        }
                    }

                    // Do default handling 
                    if (!weProcessedIt)
                    {
                        if (m_defaultObserver != null)
                        {
                            try
                            {
                                currentObsReturnVal = tryToCallObserver(m_defaultObserver, msg);
                                if (m_defaultObserver.ProvidesResult)
                                {
                                    rc.add(currentObsReturnVal, null);
                                }
                            }
                            catch (Exception e)
                            {
                                gotMsgProcessException = e;
                                if (m_defaultObserver.ProvidesResult)
                                {
                                    rc.add(null, e);
                                }
                                doneProcessingWithProblems = true;
                            }
                        }
                        else
                        {
                            // A message that no observer matched and with no default is handled as
                            // a failure.
                            doneProcessingWithProblems = true;
                        }
                    }

                    // Check for problems in message processing (listener callbacks).
                    if (doneProcessingWithProblems)
                    {
                        // The same generated id appears in the warning log and in the
                        // failure-queue message, so the two can be matched.
                        string failedMid = Guid.NewGuid().ToString();
                        string msgSrc = msg.MessageSource;

                        // Create processing failed queue msg
                        string failedQMessage = @"<FailedMessage messageID='" + failedMid + "' messageSource='" + msgSrc + "'>" +
                            msg.MessageText + "</FailedMessage>";

                        // Do log and some out
                        Application.currentApp.Log.println(LoggingLevels.Warning, "Exception processing message {0} from {1}. {2}", failedMid,
                            msgSrc, (gotMsgProcessException == null) ? "" : gotMsgProcessException.ToString());

                        // Send out failed queue message
                        m_msgSys.send(failedQMessage, "none", m_processingFailureQueue, m_connection, "Text", new FlexiMap());
                    }
                }

                // Send reply
                if (msg.HasReply())
                {
                    string sendMsg = "";
                    // Both branches build the same XML; with zero results the reply body is an
                    // empty string.
                    if (rc.numberOfResults == 1)
                    {
                        sendMsg = rc.getXml();
                    }
                    else if (rc.numberOfResults > 1)
                    {
                        sendMsg = rc.getXml();
                    }
                    
                    // Do crypto if specified
                    if (!encryptOption.Equals("none"))
                    {
                        // The key name goes in clear in the prefix, for example
                        // "[Encrypted:::keyA]" followed by the ciphertext, so the receiver knows
                        // which key to use.
                        sendMsg = "[Encrypted:::" + encryptOption + "]" +
                            ((ICryptoManager)Application.currentApp.appData["sysObjs-Crypto"]).encrypt(encryptOption, sendMsg);
                    }

                    IMessagingConnectionInfo sendConnectionInfo = msg.GetConnectionInfo();
                    // Only when the reply goes to the same queue manager and host does it ride on
                    // the current transaction; otherwise it gets its own transaction, committed
                    // just after.
                    bool actasRequestHost =
                        sendConnectionInfo.QueueManager.Equals(m_connectionInfo.QueueManager)
                        && sendConnectionInfo.HostName.Equals(m_connectionInfo.HostName);
                    if (!actasRequestHost)
                    {
                        // Set up for memory safe transactions
                        m_msgSys.beginTrans(sendConnectionInfo);
                    }
                    m_msgSys.reply(sendMsg, msg.GetDestination(), msg);
                    if (!actasRequestHost)
                    {
                        try
                        {
                            // A failure here is ignored; the listener's own transaction is still
                            // committed after this block.
                            m_msgSys.commit(sendConnectionInfo);
                        }
                        catch (Exception)
                        { }
                    }
                }

                // commit regardless

                m_msgSys.commit(m_connectionInfo);
            }
            catch (Exception)
            {
                try
                {
                    // Logging is wrapped so that a failure, such as msg being unusable, still lets
                    // the rollback below run; a rollback exception reaches the caller.
                    Application.currentApp.Log.println("Unable to process message in MessageListener for queue",
                        msg.GetConnectionInfo().QueueName);
                }
                catch (Exception)
                {}
                m_msgSys.rollback(m_connectionInfo);
            }
        }

        /// <summary>
        /// Tries the IMessage first and retries with the text only when the failure chain holds a
        /// reflection failure.
        /// </summary>
        private object tryToCallObserver(ObserverInfo info, IMessage msg)
        {
            object callResult = null;
            string msgText = msg.ToString();
            if (!info.MessageStringOnly)
            {
                try
                {
                    callResult = info.Observer.call(msg);
                }
                catch (Exception e)
                {
                    // Only an observer that cannot take the IMessage (a reflection failure, also
                    // inside the rule it calls) gets the text; its own errors are passed on.
                    Exception cause = e;
                    while (cause != null && !(cause is Cmn.ReflectionException))
                    {
                        cause = cause.InnerException;
                    }
                    if (cause == null)
                    {
                        throw;
                    }
                    callResult = info.Observer.call(msgText); // String only support
                    // Set only after the text call returns, so later messages go straight to the
                    // text; if that call throws, the flag stays false.
                    info.MessageStringOnly = true;
                }
            }
            else
            {
                callResult = info.Observer.call(msgText);
            }
            // An IResults carrying exception info is rethrown, so doMessageProcessingWork counts
            // it as a failed observer rather than a result.
            IResults microResult = callResult as IResults;
            if (microResult != null && microResult.ExceptionInfo != null)
            {
                throw microResult.ExceptionInfo;
            }
            return callResult;
        }

    }

	/// <summary>
	/// Pairs a listener with one message so both can travel as a single rule argument.
	/// </summary>
	public class MessagingListenerMessageInfo
	{
		public MessagingListener Listener;
		public IMessage Msg;

		public MessagingListenerMessageInfo(MessagingListener listener, IMessage msg)
		{
			Listener = listener;
			Msg = msg;
		}
	}

    public class MessagingListenerMessageProcessingRule
    {
        /// <summary>
        /// app and context are unused; processing, including the commit or rollback on the
        /// listener's connection info, runs as if called directly.
        /// </summary>
        public void messagingListenerProcessMessage(IApplication app, IRuleContext context, MessagingListenerMessageInfo info)
        {
            info.Listener.doMessageProcessingWork(info.Msg);
        }
    }

}
