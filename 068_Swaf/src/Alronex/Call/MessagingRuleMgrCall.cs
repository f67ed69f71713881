/*
 * Sends a rule call as a text message through a pluggable messaging system, instead of calling the
 * rule in process. The constructor reads the provider, connection, destinations and format from
 * the config element. Each call serializes the parameters into a query-string-like body, creates a
 * messaging helper by nickname and sends the body. A reply is awaited only when both reply
 * settings are present; reply XML becomes call results or is returned as its root element.
 */
using System;

using Alronex.Container;
using Alronex.Messaging;
using Alronex.BizRule;

using System.Xml;

namespace Alronex.Call
{
	/// <summary>
	/// Represents a remote "rule" method call, to a SAF app
	/// running on another machine.
	/// </summary>
	public class MessagingRuleMgrCall : BaseCall
	{
		protected IMessagingSystem m_helper;
		public static string RuleMessageIdentifier = @"[RuleCallMessage]";
		/// <summary>
		/// For a rule "getUser" and a parameter serialized as X of type T, the body is the
		/// identifier followed by "rulename=getUser&amp;param=X&amp;paramType=T". The rule name and
		/// the parameter go through fixupForHttp first; the type name does not.
		/// </summary>
		static private string s_callFormat = RuleMessageIdentifier + "rulename={0}&param={1}&paramType={2}";

		private static IClassFactory s_messagingSystemFactory;
		/// <summary>
		/// The factory is looked up once, from the current application's "MessagingSystems"
		/// factories, and kept in a static field that every instance shares.
		/// </summary>
		private IClassFactory MessagingSystemFactory
		{
			get
			{
				if (s_messagingSystemFactory == null)
				{
					s_messagingSystemFactory = Alronex.Application.currentApp.factories["MessagingSystems"];
				}

				return s_messagingSystemFactory;

			}
		}

		protected string m_msgBody;
		protected string m_provider = "";
		protected string m_connection = "";
		protected string m_destination = "";
		protected string m_replyQueueManager = "";
		protected string m_replyDestination = "";
		protected string m_format = "Text";

        public MessagingRuleMgrCall(string id, XmlElement initInfo) : base(id, initInfo)
		{
			string fmtVal = "";
			IApplication app = Alronex.Application.currentApp;
			m_provider = app.resMgr.resolve(initInfo.GetAttribute("provider"));
			m_connection = app.resMgr.resolve(initInfo.GetAttribute("connection"));
			m_destination = app.resMgr.resolve(initInfo.GetAttribute("destination"));
			m_replyQueueManager = app.resMgr.resolve(initInfo.GetAttribute("replyQueueManager"));
			m_replyDestination = app.resMgr.resolve(initInfo.GetAttribute("replyDestination"));
			fmtVal = app.resMgr.resolve(initInfo.GetAttribute("format"));
			// An empty or absent format attribute keeps the "Text" default.
			if (!fmtVal.Equals(""))
			{
				m_format = fmtVal;
			}
        }

		public override object call(params object[] p)
		{
			IApplication app = Alronex.Application.currentApp;
			string xmlResult = "";
			object serialInfoParam = calcCallParams(p);
			IRuleInfo ri = ((IRuleManagerEx)app.ruleMgr).CurrentThreadRunningRule.Info;
			string type = "none";
			
			// The "encrypt" decorator of the rule running on this thread supplies the type passed
			// to send. Without that decorator the type stays "none".
			if (ri.Decorators.Contains("encrypt"))
			{
				GenericDecorator gd = (GenericDecorator)ri.Decorators["encrypt"];
				type = gd.Value;
			}

			SerializationInfo serInfo;
			if (serialInfoParam.GetType() == typeof(object[]))
			{
				// ok now we need to do the same thing
				serialInfoParam = getParams(serialInfoParam);
				// Once the application and rule name are stripped, a single remaining argument is
				// serialized on its own rather than as a one-element array.
				if (serialInfoParam != null && serialInfoParam.GetType() == typeof(object[]) && ((object[])serialInfoParam).Length == 1)
				{
					serInfo = Serialization.serialize(((object[])serialInfoParam)[0]);
				}
				else
				{
					serInfo = Serialization.serialize(serialInfoParam);
				}
			}
			else
			{
				serInfo = Serialization.serialize(serialInfoParam);
			}

			// HTML encode in the message format
			string msgBody = string.Format(s_callFormat, app.resMgr.fixupForHttp(m_methodName), app.resMgr.fixupForHttp(serInfo.SerialObject),
				serInfo.TypeName);

			// create a messaging helper instance from the string describing what to create
			IMessagingSystem helper;
			try
			{
				// A helper is created on every call, and any creation failure is reported as a
				// CallException that names the provider.
				helper = (IMessagingSystem) MessagingSystemFactory.createFromNickName(m_provider);
			}
			catch (Exception e)
			{
				throw new CallException(string.Format(
					"Unable to create messaging helper class '{0}' for MessagingRuleMgrCall", m_provider), e);
			}

			// Only when both reply settings are non-empty does send return a reply. Otherwise the
			// message is sent one way, xmlResult stays empty and call returns null.
			if (!m_replyDestination.Equals("") && !m_replyQueueManager.Equals(""))
			{
				xmlResult = helper.send(msgBody, type, m_destination, m_connection, m_format, new FlexiMap(),
					m_replyDestination, m_replyQueueManager);
			}
			else
			{
				helper.send(msgBody, type, m_destination, m_connection, m_format, new FlexiMap());
			}
			if (!xmlResult.Equals(""))
			{
				System.Xml.XmlDocument xd = new XmlDocument();
				xd.LoadXml(xmlResult);

				// A "RuleCallResults" root is converted into the call results. Any other root
				// element is handed back as raw XML.
				if (xd.DocumentElement.Name.Equals("RuleCallResults") )
				{
					BasicResults results = BasicResults.createFromXml(xd.DocumentElement);
					return results.CallResults;
				}
				return xd.DocumentElement;
			}
			else
			{
				return null;
			}
			
		}



		private object getParams(object p)
		{
			object[] x;

			Type t = p.GetType();

			if (!t.IsArray)
			{
				x = new object[] { p };
			}
			else
			{
				x = (object[])p;
			}
			object rv;
			// Only an argument whose exact type is Application counts, not a subclass. [app, "r",
			// a] gives a, and [app, "r", a, b] gives [a, b]. [app, "r"] gives an empty array. For
			// [app] the array size would be -1, and that failure is rethrown as a CallException.
			try
			{
				// Skip the Application and Rule name params
				if (x.Length != 0 && x[0] != null && x[0].GetType() == typeof(Application))
				{
					if (x.Length == 3)
					{
						rv = x[2] == null ? null : x[2];
					} 
					else 
					{
						object[] y = new object[x.Length - 2];
						Array.Copy(x, 2, y, 0, y.Length);
						rv = y;
					} 
				}
				else 
				{
					rv = p;
				}
			} 
			catch (Exception e) 
			{
				throw new CallException("Unable to determine the rule parameters for MessagingRuleMgrCall", e);
			}
			return rv;
		}
	}
}
