/*
 * Wraps a System.Web.Mail EmailMessage as an IMessage, keeping the raw body apart from the text
 * shown to callers. The constructor that takes only the EmailMessage runs its Body through
 * MessagingSystemBase.CheckForEncrypt. If the result opens with an EmailConnection element, that
 * element is parsed into a QueueConnectionInfo and removed, so MessageText holds only what
 * follows. Property lists and raw property reads and writes are passed to Cmn helpers along with
 * the wrapped EmailMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web.Mail;

namespace Swaf.Messaging
{
    public class EmailMsg : IMessage
    {
        EmailMessage m_message;
        string m_messageBody = "";
        IMessagingConnectionInfo m_connection = null;
        /// <summary>
        /// The mode handed to CheckForEncrypt in both constructors and returned by EncryptedInfo;
        /// it is "none" as set here.
        /// </summary>
        string m_encrypt = "none";
        string m_messageSource = "";
	    string m_rawMessageText = "";	// actual text from the email, before the message is pulled out of it
        /// <summary>
        /// These two markers bound the optional connection header that may open a message body.
        /// </summary>
        private static string CONNECTION_HEADERBEGIN = @"<EmailConnection>";
        private static string CONNECTION_HEADEREND = @"</EmailConnection>";
        
        //constructors
        public EmailMsg()
        {
        }
        /// <summary>
        /// The body is supplied separately here, so no connection header is searched for or
        /// removed.
        /// </summary>
        public EmailMsg(EmailMessage newMessage, string messageBody)
        {            
            m_message = newMessage;
            m_messageBody = MessagingSystemBase.CheckForEncrypt(messageBody, m_encrypt);
	        m_rawMessageText = messageBody;
        }
        public EmailMsg(EmailMessage newMessage)
        {
            m_message = newMessage;
	        m_rawMessageText = m_message.Body;
            m_messageBody = MessagingSystemBase.CheckForEncrypt(m_message.Body, m_encrypt);
            if (m_messageBody.StartsWith(CONNECTION_HEADERBEGIN))
            {
                // posBegin is the index just past the closing marker; for
                // "<EmailConnection></EmailConnection>Hello", IndexOf gives 17, plus the marker
                // length of 18 gives 35, so the header is Substring(0, 35) and "Hello" is left.
                int posBegin = m_messageBody.IndexOf(CONNECTION_HEADEREND, 0) + CONNECTION_HEADEREND.Length;
                // The header is parsed before the body is trimmed, because the next step
                // overwrites m_messageBody.
                createConnection(m_messageBody.Substring(0, posBegin));
                m_messageBody = m_messageBody.Substring(posBegin);
            }
        }

	    public string RawMessageText
	    {
		    get { return m_rawMessageText; }
	    }

        #region get/setMessageProperties
        public IList MessageProperties
        {
            get
            {
                // Cmn is given the wrapped EmailMessage, not m_messageBody, so edits to
                // MessageText do not show up here.
                return Cmn.getProperties(m_message);
            }
            set
            {
                Cmn.setProperties(m_message, value); 
            }
        }
        #endregion

        #region get/setRawProperty
        public object getRawProperty(string propertyName)
        {
            return Cmn.callPropertyGet(m_message, propertyName);
        }
        public void setRawProperty(string propertyName, object val)
        {
            Cmn.callPropertySet(m_message, propertyName, val);
        }
        #endregion

        public override string ToString()
        {
            return m_messageBody;
        }
        #region MessageText
        public string MessageText
        {
            get
            {
                return m_messageBody;
            }
            set
            {
                m_messageBody = value;
            }
        }
        #endregion

        #region MessageSource
        public string MessageSource
        {

            get
            {
                return m_messageSource;
            }
            set
            {
                m_messageSource = value;
            }
        }
        #endregion

        #region GetMessageInfo methods
        /// <summary>
        /// Check for the reply.
        /// </summary>
        /// <returns>true or false</returns>
        public bool HasReply()
        {
            if(m_message.ReplyTo.Length > 0)
                return true;
            else
                return false;
        }
        public string GetDestination()
        {
            return m_message.To;
        }
        public string GetQueueManager()
        {
            return m_message.HostName;
        }
        public object GetCorrelationID()
        {
            // Email messages carry no correlation identifier here, so this always returns null.
            return null;
        }
        public object GetMessage()
        {
            return m_message;
        }

        #region Email msg specific
        private void createConnection(string connection)
        {
            if (connection == null || connection.Equals(""))
                m_connection = null;
            // Parses the header as an XML document and hands its root element to
            // QueueConnectionInfo.
            System.Xml.XmlDocument xmlConnection = new System.Xml.XmlDocument();
            xmlConnection.LoadXml(connection);
            m_connection = new QueueConnectionInfo(xmlConnection.DocumentElement);
        }
        public IMessagingConnectionInfo GetConnectionInfo()
        {
            // Null unless the EmailMessage-only constructor found and parsed a connection header.
            return m_connection;
        }

        public string EncryptedInfo()
        {
            return m_encrypt;
        }
        #endregion
        #endregion
    }
}
