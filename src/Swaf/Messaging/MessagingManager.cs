/*
 * Turns MessagingListeners configuration into running message listeners. For each
 * MessagingListeners element, ListenerGroupConfigHandler builds a MessagingListenerGroup from the
 * messaging system named in its messagingSystem attribute, and leaves that name and the group in
 * the config context. For each nested Listener element, ListenerDefinitionConfigHandler reads
 * those context values and creates a listener. It registers one call handler per child element and
 * then adds the listener to the group. Groups collect in the manager, and checkConfigStatus starts
 * them afterwards.
 */
using System;
using System.Collections;
using Swaf.Config;
using Swaf.Call;
using Swaf.Logging;
using Swaf.Container;

namespace Swaf.Messaging
{
	/// <summary>
	/// Groups made by createListenerGroup build up in m_listenerGroups, and checkConfigStatus
	/// starts them all together.
	/// </summary>
	public class MessagingListenerManager : IConfigPartner
	{
		protected IApplication m_app;
		/// <summary>
		/// Only createListenerGroup adds to this list, in config order, and checkConfigStatus
		/// starts the groups in that same order.
		/// </summary>
		protected IList m_listenerGroups;
		private static IClassFactory s_messagingSystemFactory;

		internal IClassFactory MessagingSystemFactory
		{
			get
			{
				// The factory is cached in a static after the first use, so every manager instance
				// shares the first application's factory.
				if(s_messagingSystemFactory == null)
					s_messagingSystemFactory = Application.currentApp.factories["MessagingSystems"];
				return s_messagingSystemFactory;
			}
		}

		public MessagingListenerManager(IApplication app)
		{
			m_app = app;
			m_listenerGroups = new ArrayList ();
		}

		#region IConfigPartner Methods
		public void registerForConfig(IConfigManager config)
		{
			// Listener elements sit inside a MessagingListeners element. The group handler stores
			// MessagingSystem and MessagingGroup in the context, and the listener handler reads
			// them back.
			config.registerHandler ("...<MessagingListeners>", new ListenerGroupConfigHandler (this));
			config.registerHandler ("...<MessagingListeners> <Listener>", new ListenerDefinitionConfigHandler (this));
		}

		public void checkConfigStatus()
		{
			// In browse mode the groups are created from config but never started.
			if(! m_app.inBrowseMode)
			{
				foreach (MessagingListenerGroup aGroup in m_listenerGroups)
				{
					aGroup.start();
				}
			}
		}
		#endregion 


		internal MessagingListenerGroup createListenerGroup(string msgSystem)
		{
			MessagingListenerGroup aGroup =  null; 

			try
			{
				// The nickname is resolved through the resource manager before the factory lookup.
				// A failed lookup or cast propagates to the group handler, which logs it, and no
				// group is added.
				IMessagingSystem theSystem = (IMessagingSystem)MessagingSystemFactory.createFromNickName(m_app.resMgr.resolve(msgSystem));
				aGroup = new MessagingListenerGroup(theSystem);
				m_listenerGroups.Add (aGroup);
			}
			catch(Exception) { throw; }
			return aGroup;
		}
		
		internal IMessagingListener createListener(IMessagingSystem msgSys, string source, 
			string connectionName, string processingFailureQueue, string historyQueue)
		{
			 IMessagingListener listener = null;

			 try
			 {
				// All four names pass through the resource manager. The definition handler passes
				// "" for historyQueue when that attribute is absent.
				listener = new MessagingListener(msgSys, 
											   m_app.resMgr.resolve(source),
											   m_app.resMgr.resolve(connectionName), 
											   m_app.resMgr.resolve(processingFailureQueue),
											   m_app.resMgr.resolve(historyQueue));
			 }
			 catch(Exception) { throw; }
			 return listener;
		}
	}

	internal class ListenerDefinitionConfigHandler : ConfigHandler
	{
		/// <summary>
		/// These are the attributes checkIllegalAttributes accepts on a Listener element.
		/// </summary>
		protected static string[] s_legalAttributes = {"source","connection","processingFailureQueue","historyQueue"};
		protected MessagingListenerManager m_mgr;

		public ListenerDefinitionConfigHandler(MessagingListenerManager mgr)
		{
			m_mgr = mgr;
		}

		public override void executeBefore(IConfigElement configInfo)
		{
			IApplication app = (IApplication)configInfo.Context["app"];
			// "class" is missing from the legal list, yet it is read next. Each child element
			// becomes its own call handler.
			configInfo.checkIllegalAttributes (s_legalAttributes);
			string classStr = configInfo.getAttribute("class");

			try
			{
				IClassFactory callFactory = Application.currentApp.factories["CallTypes"];
				// ToString throws when no enclosing group set MessagingSystem, and the outer catch
				// logs it instead.
				string msgSys = configInfo.Context["MessagingSystem"].ToString();
				MessagingListenerGroup group = (MessagingListenerGroup)configInfo.Context["MessagingGroup"];

				// A string context value only reaches the else branch when it is empty, and that
				// branch logs the element's line and file.
				if(msgSys != null && msgSys != "")
				{
					IMessagingListener aListener = m_mgr.createListener(group.MessagingSystem, 
						configInfo.getAttribute("source"),
						configInfo.getAttribute("connection"),
						configInfo.getAttribute("processingFailureQueue"),
                        configInfo.getAttribute("historyQueue", ""));

					Application.currentApp.Log.println (Application.NORMAL_STARTUP_LOG_LEVEL, "Listening for incoming {0} messages on connection {1}, source {2}.  Failures will be placed in {3}",
						msgSys, configInfo.getAttribute("source"), configInfo.getAttribute("connection"), configInfo.getAttribute("processingFailureQueue"));

					foreach(System.Xml.XmlNode childNode in configInfo.Element.ChildNodes)
					{
						if(childNode is System.Xml.XmlElement)
						{
							System.Xml.XmlElement child = (System.Xml.XmlElement)childNode;
							// Reply defaults to false. A value bool.Parse rejects, such as "yes",
							// is logged and leaves it false. bool.Parse ignores case, so "True" is
							// accepted.
							bool reply = false;

							if(child.HasAttribute("reply"))
							{
								try
								{
									reply = bool.Parse(child.GetAttribute ("reply"));
								}
								catch (Exception e)
								{
									app.Log.println (Application.NORMAL_STARTUP_LOG_LEVEL, "Invalid value for 'reply' attribute: {0}.  Should be either 'true' or 'false'.  'false' is the default if not specified",
										child.GetAttribute ("reply"));
								}
							}

							// When the attribute is absent, matchPattern stays null and is passed
							// to addObserver as null.
							string matchPattern = null;
							if(child.HasAttribute("matchPattern"))
								matchPattern = child.GetAttribute ("matchPattern");

							bool defaultListener = false;
							if(child.HasAttribute("default"))
							{
								try
								{
									// An invalid "default" value is ignored silently and stays
									// false, unlike "reply", which logs its error.
									defaultListener = bool.Parse(child.GetAttribute ("default"));
								}
								catch (Exception)
								{
								}
							}
							
							// The child's tag name picks the call type by nickname from the
							// "CallTypes" factory.
							Call.ICall theCall = (Call.ICall)callFactory.createFromNickName(childNode.Name, "", child);
							// A child the factory returns null for is skipped with no log entry.
							if(theCall != null)
							{
								// XmlElement.GetAttribute returns "" for a missing formatter.
								// Encryption defaults to "none", so a child with no encrypt
								// attribute registers with "none".
								aListener.addObserver (theCall, child.GetAttribute("formatter"), reply, matchPattern, child.HasAttribute ("encrypt") ? child.GetAttribute("encrypt") : "none", 
									defaultListener);
								Application.currentApp.Log.println(Application.NORMAL_STARTUP_LOG_LEVEL,"\t\tRegistered handler for messaging listener: Handler Type={0}, Definition={1}", child.Name, child.OuterXml);
							}							
						}
						
					}
					// The listener is added to its group once, after its handlers are registered.
					group.addListener (aListener);
				}
				else
					app.Log.println(Application.NORMAL_STARTUP_LOG_LEVEL,"No messaging system was defined for the group of listeners this listener is in on line {0} in file {1}", configInfo.LineNumber, configInfo.Context["filename"]);
			}
			catch(Exception e) { app.Log.println (Application.NORMAL_STARTUP_LOG_LEVEL, "Unable to process message listener: {0}", e); }
		}

	}

    
	internal class ListenerGroupConfigHandler : ConfigHandler
	{
		/// <summary>
		/// messagingSystem is the only attribute accepted on a MessagingListeners element.
		/// </summary>
		protected static string[] s_legalAttributes = {"messagingSystem"};
		protected MessagingListenerManager m_mgr;

		public ListenerGroupConfigHandler(MessagingListenerManager mgr)
		{
			m_mgr = mgr;
		}

		public override void executeBefore(IConfigElement configInfo)
		{
			IApplication app = (IApplication)configInfo.Context["app"];

			try
			{
				configInfo.checkIllegalAttributes (s_legalAttributes);		

				string msgSys = configInfo.getAttribute("messagingSystem");
				// getAttribute is expected to return "" when the attribute is absent. A null value
				// would throw here and be logged as a general exception.
				if(msgSys.Length != 0)
				{
					// If createListenerGroup throws, the catch below logs it and no context values
					// are stored.
					MessagingListenerGroup group = m_mgr.createListenerGroup (msgSys);
					// The listener handler reads these two keys. When they are missing, its
					// ToString call fails and that listener is logged as unprocessable.
					configInfo.Context["MessagingSystem"] = msgSys;
					configInfo.Context["MessagingGroup"] = group;
				}
				else
				{
					app.Log.println(Application.NORMAL_STARTUP_LOG_LEVEL,"No MessagingSystem attribute was specified for the MessagingListeners group defined on line {0} in file {1}", configInfo.LineNumber, configInfo.Context["filename"]);
				}
			}
			catch(Exception e) 
			{
				// Failures from attribute checks, name resolution or the factory stop at this
				// catch. Their message and stack trace are logged, and config processing goes on.
				app.Log.println(Application.NORMAL_STARTUP_LOG_LEVEL,"Exception {0}, occurred. The stack trace was {1}", e.Message, e.StackTrace.ToString());
			}
		}
	}
}
