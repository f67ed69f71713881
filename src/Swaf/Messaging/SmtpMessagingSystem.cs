using System;
using System.Collections;
using System.Web.Mail;

using Swaf;
using Swaf.Messaging;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Call;
using NamedAddress = Swaf.Container.INameAddressSupport;
using Swaf.Crypto;
namespace Swaf.Messaging
{
	/// <summary>
	/// Sends messages as email through SmtpHelper. Transaction calls do nothing and both GetMessage
	/// overloads return null, so receive yields null and request/reply send yields "".
	/// </summary>
	public class SmtpMessagingSystem : MessagingSystemBase
	{
		public SmtpMessagingSystem ()
		{
		}
		protected IMessagingConnectionInfo m_connection = null;
		#region Implementation - IMessagingSystem methods
		public override void beginTrans (IMessagingConnectionInfo info)
		{
		}
		public override void rollback (IMessagingConnectionInfo info)
		{
		}
		public override void commit (IMessagingConnectionInfo info)
		{
		}
		#endregion

		#region Implementation - MessagingSystemBase methods
		/// <summary>
		/// Each property is set by name on the EmailMessage through Cmn.callPropertySet. The key
		/// "Attachment" adds its value as an attachment instead. A connection must already be open,
		/// since HostName comes from m_connection.
		/// </summary>
		protected override IMessage createMessage (string msgBody, IDictionary messageProperties)
		{
			try
			{
				EmailMessage theMessage = new EmailMessage();
				if (messageProperties != null)
					foreach (DictionaryEntry dictEntry in messageProperties)
						if (dictEntry.Key.ToString() == "Attachment")
						{
							EmailAttachment theAttachment = new EmailAttachment("", dictEntry.Value.ToString(), null);
							theMessage.Attachments.Add(theAttachment);								
						}	
						else
							Cmn.callPropertySet(theMessage, dictEntry.Key.ToString(), dictEntry.Value);
				theMessage.Body = msgBody;
				theMessage.HostName = m_connection.HostName;
				IMessage msg = new EmailMsg ( theMessage, msgBody ) ;
				
				return msg;
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		// This will be called by the send a message object...
		protected override void open(string connectionName)
		{
			try
			{
				// Cleared first so a failed lookup cannot leave the previous connection in use. An
				// empty name or a missing "Messaging." + name entry throws
				// InvalidMessagingConnectionException. A null name throws at Equals.
				m_connection = null;
				if (!connectionName.Equals(""))
				{
					m_connection = (IMessagingConnectionInfo)((INameAddressSupport)Application.currentApp.appData).get("Messaging."+connectionName);
				}
				if (m_connection == null)
				{ 
					throw new InvalidMessagingConnectionException(
						string.Format("Connection {0} was not found in the Messaging Catalog", connectionName));
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		protected override void open(IMessagingConnectionInfo connection)
		{
			m_connection = connection;
		}
		// This will be called by the open message object...
		protected override void close()
		{
		}
		// This will be called by the send a message object...
		protected override void publishMessage(IMessage objMessage, string destination)
		{
			try
			{
				EmailMessage queueMsg = (EmailMessage)objMessage.GetMessage();
				// destination must not be null. Surrounding whitespace is removed before it
				// becomes the recipient.
				queueMsg.To = destination.Trim();
				SmtpHelper SmtpSender = new SmtpHelper();
				SmtpSender.SendSmtpMessage(queueMsg);									
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		// This will be called by the send-a-message-with-a-reply object...
		protected override void publishMessage(IMessage objMessage, string destination, string replyDestination, string replyQueueManager)
		{
			try
			{
				EmailMessage queueMsg = (EmailMessage)objMessage.GetMessage();
				queueMsg.To = destination.Trim();
				// replyDestination must not be null either. It becomes the mail's ReplyTo address.
				queueMsg.ReplyTo = replyDestination.Trim();
				SmtpHelper SmtpSender = new SmtpHelper();
				SmtpSender.SendSmtpMessage(queueMsg);									
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		// This will be called by the send-a-reply-message object...
		protected override void publishReply(IMessage objMessage, string destination, IMessage originalMessage)
		{
			try
			{
				EmailMessage queueMsg = (EmailMessage)objMessage.GetMessage();
				// The reply goes to the original's ReplyTo, from the address the original was sent to.
				// destination is not used: reply takes it from the original's To.
				EmailMessage originalEmail = (EmailMessage)originalMessage.GetMessage();
				queueMsg.To = originalEmail.ReplyTo;
				queueMsg.From = originalEmail.To;
				SmtpHelper SmtpSender = new SmtpHelper();
				SmtpSender.SendSmtpMessage(queueMsg);									
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		//Not implemented for SMTP Messaging...
		protected override IMessage GetMessage(string source, int timeoutInMS)
		{
			return null;
		}
		//Not implemented for SMTP Messaging...
		protected override IMessage GetMessage(string source, object correlationID, int timeoutInMS)
		{
			return null;
		}

		#endregion
	}
}
