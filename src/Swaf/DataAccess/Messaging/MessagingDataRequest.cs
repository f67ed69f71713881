using System;
using System.Xml;
using System.Diagnostics;
using System.Collections;

using Swaf.Container;
using Swaf.Resource;
using Swaf.Logging;
using Swaf.DataAccess.Messaging;
using Swaf.Messaging;

namespace Swaf.DataAccess.Messaging
{
	/// <summary>
	/// Data request that publishes a message to one or more messaging destinations.
	/// </summary>
	/// 
	///<xml> 
	/// <DataRequest type="MessagingDataRequest" provider="messaging.JMS">
	///  <Message encrypt="true">$EncryptionMgr$
	///	   <![CDATA[ message body ]]>
	///  </Message>
	///
	///  <Publish type="Queue" connection="$$QueueConnection$$" destination="QUEUE.REQUEST.IN" format="text">
	///	   <Reply defaultFormatter="XmlFormatter" replyTimeout="10" replyDestination="QUEUE.REPLY" replyQueueManager="QUEUE_MANAGER"/>
	///  </Publish>
	/// <Properties>
	///	 <Property name="JMSCorrelationID">$$CorrelationID$$</Property>
	///	 <Property name="attribute1">BATCH</Property>
	///	</Properties>
	/// </DataRequest>
	/// </xml>
	public class MessagingDataRequest  : IDataRequest, INameAddressSupport, IEnumerable, ICatalogItem
	{

		/** Instance Variables **/
		protected string			m_msgType;
		protected string			m_msgBody;
		protected string			m_encrypt = "none";
		protected IList 			m_publishPoints;
		protected IDictionary		m_messageProperties;
		protected IMessagingSystem 	m_helper;

		protected string m_catalogName = null;
		protected string m_expiration = null;
		protected string m_key = null;
		protected string m_searchPath = null;

		protected enum PublishPointType
		{
			Queue,
			Topic
		}

		/// <summary>
		/// Built from one Publish element. The constructor rejects missing settings up front, while
		/// execute resolves the stored values again against the request's name/address info.
		/// </summary>
		protected class MessagePublishPoint
		{


			private PublishPointType m_type;
			public string m_destination;
			public string m_messageFormat;
			public string m_connection;

			public bool m_hasReply = false;
			public string m_defaultformatter;
			public string m_replyDestination;
			public string m_replyQueueManager;

			public MessagePublishPoint(XmlElement el)
			{
				Debug.Assert(el != null);
				IApplication app = Application.currentApp;
				String strType = el.GetAttribute("type");

				try
				{
					// The parse ignores case, so "queue" and "Topic" both work. An empty or
					// unknown type is rethrown as MessagingDataAccessException with the bad value
					// in the text.
					m_type = (PublishPointType) Enum.Parse(typeof(PublishPointType),strType, true);
				}
				catch (Exception e)
				{
					throw new MessagingDataAccessException(String.Format("Invalid Publish type specified: '{0}'", el.GetAttribute("type")), e);
				}

				XmlElement child;
				String val;

				// Each required attribute is resolved once here only to prove it is present. If it
				// resolves to an empty string, loading fails rather than sending.
				if ((val = app.resMgr.resolve(el.GetAttribute("connection")))== String.Empty)
				{	
					throw new MessagingDataAccessException("MessagingDataRequest.Publish 'connection' attribute was not specified in the configuration xml for this request.");
				}
				else
				{
					m_connection = val;
				}

				if ((val = app.resMgr.resolve(el.GetAttribute("destination"))) == String.Empty)
				{
					throw new MessagingDataAccessException("MessagingDataRequest.Publish 'destination' attribute was not specified in the configuration xml for this request.");
				}
				else

				
				{
					m_destination = val;
				}

				if ((val = app.resMgr.resolve(el.GetAttribute("format"))) == String.Empty)
				{
					throw new MessagingDataAccessException("MessagingDataRequest.Publish 'format' attribute was not specified in the configuration xml for this request.");
				}
				else
				{
					m_messageFormat = val;
				}

				child = null;
				// The Reply element is optional. When it is present, all three of its attributes
				// are required.
				if ((child = (XmlElement) el.SelectSingleNode("Reply")) != null)
				{
					m_hasReply = true;

					if ((val = app.resMgr.resolve(child.GetAttribute("defaultFormatter"))) == String.Empty)
					{
						throw new MessagingDataAccessException("MessagingDataRequest.Publish.Reply 'defaultFormatter' attribute was not specified in the configuration xml for this request.");
					}
					else
					{
						m_defaultformatter = val;
					}
					if ((val = app.resMgr.resolve(child.GetAttribute("replyDestination"))) == String.Empty)
					{
						throw new MessagingDataAccessException("MessagingDataRequest.Publish.Reply 'replyDestination' attribute was not specified in the configuration xml for this request.");
					}
					else
					{
						m_replyDestination = val;
					}
					if ((val = app.resMgr.resolve(child.GetAttribute("replyQueueManager"))) == String.Empty)
					{
						throw new MessagingDataAccessException("MessagingDataRequest.Publish.Reply 'replyQueueManager' attribute was not specified in the configuration xml for this request.");
					}
					else
					{
						m_replyQueueManager = val; 
					}
				}
				else
				{
					m_hasReply = false;
				}
			}
			
		}


		/** Constructors **/
		public MessagingDataRequest(XmlElement el, String catalogName) 
		{ 
			IApplication app = Application.currentApp;
			m_publishPoints = new ArrayList();

			/** Messaging Type (JMS,MQSeries,etc.) **/
			m_msgType = el.GetAttribute("type");

			/** The Messaging provider to use (HelperClass) **/
			string provider = el.GetAttribute("provider");
			// A factory exception and a null result both surface as the same exception, so callers
			// need to handle only one kind of failure.
			try
			{
				m_helper = (IMessagingSystem)MessagingSystemFactory.createFromNickName(provider);
			}
			catch (Exception ex)
			{
				throw new MessagingDataAccessException(String.Format("Unable to create messaging helper class '{0}' for MessagingDataRequest", provider), ex);
			}
			if (m_helper == null)
			{
				throw new MessagingDataAccessException(String.Format("Unable to create messaging helper class '{0}' for MessagingDataRequest", provider));
			}

			/** Process Child Xml Elements **/
			foreach (XmlNode node in el.ChildNodes)
			{
				// Comments, whitespace and other non-element nodes are skipped.
				XmlElement child = node as XmlElement;
				if (child == null)
					continue;
				// Publish elements accumulate, one publish point each. For Message and Properties
				// the last occurrence wins, and elements with other names are ignored.
				if (child.Name.CompareTo("Message") == 0)
				{
					/** Get the Message Body **/
					m_msgBody = child.InnerXml;
					// InnerXml returns markup, so the body is the raw XML text of the element's
					// content, not decoded text.
					m_encrypt = child.HasAttribute("encrypt") ? child.GetAttribute("encrypt") : "none";
				}
				else if (child.Name.CompareTo("Publish") == 0)
				{
					/** Get the Message Publishing Information **/
					m_publishPoints.Add(new MessagePublishPoint(child));
				}
				else if (child.Name.CompareTo("Properties") == 0)
				{
					/** Get the additional Message Information **/
					m_messageProperties = Cmn.getPropertyList(child.ChildNodes, true);
				}
			}

			/** Make sure all required items are specified **/
			if (m_msgType == null || m_msgType.Length == 0)
			{
				throw new MessagingDataAccessException("MessagingDataRequest 'type' attribute was not specified in the configuration xml for this request.");
			}
			if (m_msgBody == null || m_msgBody.Length == 0)
			{
				throw new MessagingDataAccessException("MessagingDataRequest child element 'Message' was not specified in the configuration xml for this request.");
			}
			if (m_publishPoints.Count == 0)
			{
				throw new MessagingDataAccessException("MessagingDataRequest must have at least one 'Publish' child element.");
			}
		}

		/// <summary>
		/// MessagingDataRequest MessagingSystem FactoryProperty, it fetches the messaging systems factory from the
		/// current application the first time it is needed.
		/// The rational is that an application object can't be relied upon to exist when the class is loaded.
		/// </summary>
		private IClassFactory MessagingSystemFactory
		{
			get
			{
				// The cached factory is static, so every instance shares it after the first
				// lookup.
				if (s_messagingSystemFactory == null)
					s_messagingSystemFactory = Application.currentApp.factories["MessagingSystems"];
				return s_messagingSystemFactory;
			}
		}

		private static IClassFactory s_messagingSystemFactory = null;

		/**
		Execution is publishing the message to each configured destination.
		**/
		public IDataResponse execute(INameAddressSupport info)
		{
			NameAddressSupportDictionaryWrapper ni = new NameAddressSupportDictionaryWrapper(info);
			string messageID = "";
			bool hasReply = false;
			string defFormatter = "";
			IDataResponse response = null;
			IResourceManager rm = Application.currentApp.resMgr;

			try
			{			
				/** now publish the message **/
				foreach (MessagePublishPoint pp in m_publishPoints)
				{
					// Without a Properties element an empty table is created here, so the helper
					// always receives a dictionary.
					if (this.m_messageProperties == null)
					{
						this.m_messageProperties = new Hashtable();
					}

					// MessageProperties is a dictionary of boxed types, which are not IDictionaryEntries.
					// We need to unbox all of the values and resolve them as Strings
										
					IDictionary resolvedProperties;
					// Work on a copy, because this instance is catalog-cached and reused.
					// Resolving into m_messageProperties itself would fix the first caller's
					// values for every later call.
					IDictionary unresolvedProperties = new Hashtable(this.m_messageProperties);

					IDictionary tempDict = new Hashtable();
					
					// unbox objects
					object obj;
					foreach (object id in unresolvedProperties.Keys)
					{
						obj = unresolvedProperties[id];

						// Null values and values that are neither BaseProperty nor String stay in
						// the copy unresolved.
						if (obj != null)
						{
							if (obj is BaseProperty)
							{
								tempDict[id] = rm.resolve((string)((BaseProperty)obj).val, ni);
							}
							else if (obj is String)
							{
								tempDict[id] = rm.resolve((string)obj, ni);
							}
						}
					}

					// Now copy back.
					// we don't want to enumerate while adding stuff to the dictionary, thus the loop complexity
					foreach (DictionaryEntry de in tempDict)
					{
						unresolvedProperties[de.Key] = de.Value;
					}					

					resolvedProperties = unresolvedProperties;

					String MsgEncyption = Application.currentApp.resMgr.resolve(m_encrypt, ni);

					/** Publish a Message to some System **/
					string resolvedDest = Application.currentApp.resMgr.resolve(pp.m_destination, ni);
					string resolvedConnection = Application.currentApp.resMgr.resolve(pp.m_connection, ni);					
					string resolvedMessageFormat = Application.currentApp.resMgr.resolve(pp.m_messageFormat, ni);

					// With several reply-enabled publish points, only the last one's message ID
					// and formatter are kept for the response.
					if (pp.m_hasReply)
					{
						/** Get Reply Information **/
						string resolvedReplyDest = Application.currentApp.resMgr.resolve(pp.m_replyDestination, ni);
						string resolvedReplyQueue = Application.currentApp.resMgr.resolve(pp.m_replyQueueManager, ni);
						
						messageID = m_helper.send(rm.resolve(m_msgBody, ni), resolvedProperties, MsgEncyption, resolvedDest, resolvedConnection, resolvedMessageFormat, info, resolvedReplyDest, resolvedReplyQueue);

						defFormatter = pp.m_defaultformatter;
						hasReply = true;
					}
					else
					m_helper.send(rm.resolve(m_msgBody, ni), resolvedProperties, MsgEncyption, resolvedDest, resolvedConnection, resolvedMessageFormat, info);
				}
			}
			catch (Exception)
			{
				throw;
			}
	
			/** if we had a reply store it in a response **/
			if (hasReply)
				response = new MessagingDataResponse(messageID, defFormatter);
			else
				response = null;

			return response;
		}

		/// <summary>
		/// This overload never publishes anything.
		/// </summary>
		IDataResponse IDataRequest.execute(IDictionary info)
		{
			return null;
		}  // end IDataRequest.execute


		/**
		The NameAddress parameter for IDataResponse is not supported.
		*/
		public bool containsField(string nameAddress)
		{
			return false;
		}  // end IDataRequest.containsField

		/// <summary>
		/// DataRequest is always writeable, not just a getter.
		/// </summary>
		public bool isGetOnly
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// No special support required here.
		/// </summary>
		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.None;
			}

		}

		/**
		The NameAddress parameter for IDataResponse has to be supported.
		*/
		public void put(string nameAddress, object val, object extraInfo)
		{
			get(nameAddress, val);
		} // end IDataRequest.put

		/// <summary>
		/// A put whose value is an INameAddressSupport runs the request through get.
		/// </summary>
		void INameAddressSupport.put(string nameAddress, object val)
		{
			get(nameAddress, val);
		}

		public string getXml(string options)
		{
			return null;
		}

		public object get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new object[]{oneArg});
		}

		public object get(string nameAddress)
		{
			return get(nameAddress, new object[0]);
		}

		public object get(string nameAddress, params object[] infoArgs)
		{
			// With no arguments the request returns itself rather than executing.
			if (infoArgs == null || infoArgs.Length == 0)
			{
				return this;
			}
			else if (infoArgs[0] is INameAddressSupport)
			{
				INameAddressSupport ni = (INameAddressSupport)infoArgs[0];
				IDataResponse resp;

				try
				{
					resp = execute(ni);
				}
				catch (Exception)
				{
					throw;
				}
					
				object o = null;
				if (resp != null)
					o = resp.formatResults();

				return o;
				
			}
			else
				return null;
		}  // end IDataObject.get


		/** Basic Properties **/
		public string Xml
		{
			get
			{
				// Not implemented, not needeed...
				return null;
			}
		}  // end prop Xml


		/** Object Methods **/
		public IEnumerator GetEnumerator() 
		{ 
			//not implemented, not needeed...
			return null; 
		}

		#region ICatalogItem Members

		public string catalogName
		{
			get
			{
				return m_catalogName;
			}
			set
			{
				m_catalogName = value;
			}
		}

		public string expiration
		{
			get
			{
				return m_expiration;
			}
			set
			{
				m_expiration = value;
			}
		}

		public string key
		{
			get
			{
				return m_key;
			}
			set
			{
				m_key = value;
			}
		}

		public string searchPath
		{
			get
			{
				return m_searchPath;
			}
			set
			{
				m_searchPath = value;
			}
		}

		/// <summary>
		/// Cacheable instances are shared. Per-call values live in locals of execute, not in
		/// fields.
		/// </summary>
		public bool isCacheable
		{
			get
			{
				return true;
			}
		}

		#endregion
	}
}
