/*
 * Turns configuration into business rule definitions and the shared runtime state that the rule
 * manager runs on. registerForConfig first resets the static state: queue, decorator factory,
 * rule-info document and rule tables. It then registers nested handlers, and as each matching
 * element is read a handler calls back into a define method. Those methods set the rule queue, the
 * composite monitor, the rule context type and the dynamic-register call. They also build a
 * BasicRuleInfo with decorators for each BusinessRule and add it to the rule table.
 * checkConfigStatus must run after configuration. It requires a queue, hands the monitors to it,
 * and registers the built-in executeBizRules rule, backed by CallRulesBizRule. CallRulesBizRule
 * parses an ampersand-separated callInfo string into rule names with optional serialized
 * parameters and runs one or several rules through the application's rule manager.
 */
using System;
using System.Collections;
using System.Xml;
using Swaf.Logging;
using Swaf.Call;
using Swaf.Config;
using Swaf.Configuration;

namespace Swaf.BizRule
{
	public class RuleManager : BasicExecutor, IRuleManager, IRuleManagerEx
	{
		/// <summary>
		/// Used both as the rule name and as the call's first constructor argument when
		/// checkConfigStatus registers the built-in rule.
		/// </summary>
		private static string s_executeRuleName = "executeBizRules";
		/// <summary>
		/// Filled lazily by RuleDecoratorFactory and cleared in registerForConfig, so each
		/// configuration pass fetches the factory again.
		/// </summary>
		private static IClassFactory s_ruleDecoratorFactory = null;
		private const string SECURITY_DECORATOR = "security";
		/// <summary>
		/// Set only by defineCompositeMonitor; addMonitor and removeMonitor need the
		/// CompositeMonitorClass element to have been read first.
		/// </summary>
		protected ICompositeMonitor m_monitors;
		protected IApplication m_app;


		public RuleManager(IApplication app)
		{
			m_app = app;
		}

		#region IConfigPartner methods

		/// <summary>
		/// Must run before the configuration is read: it clears the shared static state. It also
		/// re-roots the rule-info document at an empty RuleTypeInfo element, which
		/// defineBusinessRule later appends to.
		/// </summary>
		public virtual void registerForConfig(IConfigManager config)
		{
			s_ruleQueue = null;
			
			s_ruleDecoratorFactory = null;

			s_isStartup = true; 

			s_ruleInfo = new XmlDocument();
			s_ruleInfo.LoadXml("<RuleTypeInfo/>");
			s_rules = null;
			s_startupRules = null;
			s_dynamicRuleRegister = null;

			config.registerHandler("...<ThreadingConfig> <CompositeMonitorClass>", 
				new	CompositeMonitorConfigHandler(this));
			config.registerHandler("...<ThreadingConfig> <RuleContextClass>", 
				new RuleContextConfigHandler(this));
			config.registerHandler("...<ThreadingConfig> <RuleQueueClass>", 
				new QueueClassConfigHandler(this));
			config.registerHandler("...<BusinessRules>", 
				new RuleGroupConfigHandler(this));
			config.registerHandler("...<BusinessRule>", 
				new BusinessRuleConfigHandler(this));
			config.registerHandler("...<DynamicRuleRegister>", 
				new DynamicRuleRegistrationHandler(this));
		}

		/// <summary>
		/// Ends the startup phase once configuration is done. Without a configured queue the system
		/// refuses to start. Otherwise the monitors (null if none were configured) are attached to
		/// the queue, and the executeBizRules rule is added as a local call to CallRulesBizRule.
		/// </summary>
		public void checkConfigStatus()
		{
			s_isStartup = false; 
			if (s_ruleQueue == null)
			{
				throw new Swaf.Config.BadConfigException("No Rule queue was defined or able to be created for the rule manager.  The system cannot start until it can be created.  Ensure, that the <ThreadingConfig><RuleQueueClass> element is specified in the configuration.");
			}
			else
			{
				s_ruleQueue.Monitor = m_monitors;
			}

			IClassFactory ct = m_app.factories["CallTypes"];

			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<LocalClass name='Swaf.BizRule.CallRulesBizRule,Swaf' />");

			// The call is created through the CallTypes factory by the LocalClass nickname, with
			// the rule name and the element naming the class.
			BasicRuleInfo ruleInfo = new BasicRuleInfo( (ICall)ct.createFromNickName("LocalClass", new object[] { s_executeRuleName, doc.DocumentElement}), s_executeRuleName,CallDistanceType.Local);
			addRuleDef(s_executeRuleName, ruleInfo, rules);
		}

		#endregion // IConfigPartner methods

		#region handler classes

		private class CompositeMonitorConfigHandler: ConfigHandler 
		{
			private RuleManager enclosingInstance;
			protected static string[] s_legalAttributes = {"class"};

			public CompositeMonitorConfigHandler(RuleManager enclosingInstance) 
			{
				this.enclosingInstance = enclosingInstance;
			}

			public override void executeBefore( IConfigElement configInfo )
			{
				IApplication app = (IApplication) configInfo.Context["app"];

				configInfo.checkIllegalAttributes( s_legalAttributes );
				string className = configInfo.getAttribute("class");
				enclosingInstance.defineCompositeMonitor(className);
				Application.currentApp.Log.println(99998, "Read configuration entry for Rule Manager Composite Monitor {0}", 
					className);
			}
		}
		
		internal ICall dynamicRuleRegister
		{ 
			get {return s_dynamicRuleRegister;}
			set {s_dynamicRuleRegister = value;}
		}

		public string RuleInfoXML
		{
			get {return s_ruleInfo.OuterXml;}
		}

		private class RuleContextConfigHandler: ConfigHandler 
		{
			private RuleManager enclosingInstance;
			protected static string[] s_legalAttributes = {"class"};

			public RuleContextConfigHandler(RuleManager enclosingInstance) 
			{
				this.enclosingInstance = enclosingInstance;
			}

			public override void executeBefore( IConfigElement configInfo )
			{
				IApplication app = (IApplication) configInfo.Context["app"];

				configInfo.checkIllegalAttributes( s_legalAttributes );
				string className = configInfo.getAttribute("class");
				enclosingInstance.defineRuleContextType(className);
				Application.currentApp.Log.println(99998, "Read configuration entry for Rule Context Type {0}", 
					className);
			}
		}

		/// <summary>
		/// Looked up on first use and then cached, so reading the configuration does not touch the
		/// application's BizRuleDecorators factory.
		/// </summary>
		public static IClassFactory RuleDecoratorFactory 
		{ 
			get
			{
				if (s_ruleDecoratorFactory == null)
				{
					// need to delay this call so that it doesn't initiate the application
					// class factory.
					s_ruleDecoratorFactory = Application.currentApp.factories["BizRuleDecorators"];
				}
                return s_ruleDecoratorFactory;
			}
			
		}
		
		private class RuleGroupConfigHandler: ConfigHandler 
		{
			private RuleManager enclosingInstance;
			protected static string[] s_legalAttributes = {"httpPort","tcpPort","name","visibility"};

			public RuleGroupConfigHandler(RuleManager enclosingInstance) 
			{
				this.enclosingInstance = enclosingInstance;
			}

			public override void executeBefore( IConfigElement configInfo )
			{
				IApplication app = (IApplication) configInfo.Context["app"];

				configInfo.checkIllegalAttributes( s_legalAttributes );
				// The name defaults to "" and the visibility to "public"; both ports default to
				// null when their attributes are absent.
				string httpPort = configInfo.getAttribute("httpPort", null);
				string tcpPort = configInfo.getAttribute("tcpPort", null);
				string name = configInfo.getAttribute("name", "");
				string visibility = configInfo.getAttribute("visibility", "public");
				Application.currentApp.Log.println(99999,"Rule Group ({0}) was defined with a visibility of {1}", 
					name,visibility);

				// Create a RuleManagerServer to capture all rules in this configuration
				// should be a default one must be created somewhere, at start of configuration,
				// for those rules defined outside of a ruleGroup element.

				if (name != "")
				{
					// Only a named group with at least one port attribute gets a
					// RuleManagerServer. An empty port string still creates the server but is not
					// logged as exposed.
					if ((httpPort != null) || (tcpPort != null))
					{
						RuleManagerServer rms = new RuleManagerServer(name,httpPort,tcpPort);
						// Kept in the shared config context while this element is processed;
						// executeAfter removes it when the group element ends.
						configInfo.Context["rms"] = rms;
						if (tcpPort != null && !tcpPort.Equals(""))
						{
							Application.currentApp.Log.println(99999, "Rule Group ({0}) is exposed via Remoting via TCP on Port {1}", 
								name, tcpPort);
						}
						if (httpPort != null && !httpPort.Equals(""))
						{
							Application.currentApp.Log.println(99999, "Rule Group ({0}) is exposed via Remoting via HTTP on Port {1}", 
								name, httpPort);
						}
					}
				}
			}

			public override void executeAfter(IConfigElement configInfo)
			{
				// Remove the rulemanager created to hold this ruleGroup
				configInfo.Context.Remove("rms"); 
			}
		}

		private class DynamicRuleRegistrationHandler : ConfigHandler
		{
			private RuleManager enclosingInstance;

			public DynamicRuleRegistrationHandler(RuleManager enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				IApplication app = (IApplication) configInfo.Context["app"];
				IClassFactory callTypes = Application.currentApp.factories["CallTypes"];

				// Only the first child element is used. Its element name selects the call type,
				// and it receives "DynamicRuleRegister" plus the element. With no child element
				// the earlier value stays.
				foreach (XmlNode node in configInfo.Element.ChildNodes)
				{
					if (node is XmlElement)
					{
						enclosingInstance.dynamicRuleRegister = (ICall)callTypes.createFromNickName(
							node.Name, new object[] {"DynamicRuleRegister", (XmlElement)node});
						Application.currentApp.Log.println(99999, "DynamicRuleRegistration enabled to use ICall {0}", node.OuterXml);
						break;
					}
				}
			}
		}

		private class QueueClassConfigHandler: ConfigHandler 
		{
			private RuleManager enclosingInstance;
			protected static string[] s_legalAttributes = {"class"};

			public QueueClassConfigHandler(RuleManager enclosingInstance) 
			{
				this.enclosingInstance = enclosingInstance;
			}
				
			public override void executeBefore( IConfigElement configInfo )
			{
				IApplication app = (IApplication) configInfo.Context["app"];				

				configInfo.checkIllegalAttributes( s_legalAttributes );

				string className = configInfo.getAttribute("class");

				try 
				{
					XmlElement el = configInfo.Element;
					// Passes the QueueParams child element to the queue constructor along with the
					// class name.
					XmlElement queueParams = Cmn.findChildWithName(el,"QueueParams");

					enclosingInstance.defineQueueClass(className,queueParams);
					Application.currentApp.Log.println(99998, "Read configuration entry for RuleManager Rule Queue Class {0}", 
						className);

				}
				catch (Exception e)
				{
					// Any failure, in finding QueueParams or in constructing the queue, is
					// reported through xmlError with the BadClassDefinition message.
					this.xmlError(configInfo.Context,app.resMgr.getMessage("BusinessRules.Threading.BadClassDefinition",
						className),e);
				}
            
			}
		}

		private class BusinessRuleConfigHandler: ConfigHandler 
		{
			private RuleManager enclosingInstance;

			protected static string[] s_legalAttributes = {"name","disabled"};

			public BusinessRuleConfigHandler(RuleManager enclosingInstance) 
			{
				this.enclosingInstance = enclosingInstance;
			}

			public override void executeBefore( IConfigElement configInfo )
			{
				IApplication app = (IApplication) configInfo.Context["app"];

				// Attributes other than name and disabled come back as name/value string pairs,
				// and each pair becomes a decorator. For example, name="X" cache="on" gives
				// [cache=on], and then security=enabled is appended.
				IList decorators = configInfo.checkUnknownAttributes( s_legalAttributes );

				if (!decoratorExists(decorators, SECURITY_DECORATOR))
				{
					// auto-add the security decorator to all rules.
					decorators.Add(new string[]{SECURITY_DECORATOR, "enabled"});
				}

				string name = configInfo.getAttribute("name");
				// bool.Parse accepts only "true" or "false" (any case) and throws on other text.
				bool disabled = bool.Parse(configInfo.getAttribute("disabled", "false"));
                

				XmlElement ele = configInfo.Element;
				XmlElement typeInfo = null;

				foreach (XmlNode node in ele.ChildNodes)
				{
					if (node is XmlElement)
					{
						typeInfo = (XmlElement) node;
						break; // currently, only 1 element is allowed.
					}
				}
				
				// An enabled rule needs a child element describing its call; a disabled rule
				// passes null typeInfo and gets a DisabledCall instead.
				if ((typeInfo == null) && (!disabled))
				{
					xmlError(configInfo.Context, app.resMgr.getMessage("BusinessRules.Rules.BadRuleDefinition", name));
					return;
				}
				
				enclosingInstance.defineBusinessRule(name, disabled? null:typeInfo, decorators);	
				Application.currentApp.Log.println(99998, "\tDefined Business Rule {0}, typeInfo={1}, decorators=({2})",
					name,(typeInfo == null) ? "":typeInfo.OuterXml,decoratorString(decorators));

			}

			/// <summary>
			/// Builds log text. For example, pairs a=b and c=d give " a=b  c=d ".
			/// </summary>
			private string decoratorString(IList decorators)
			{
				System.Text.StringBuilder buf = new System.Text.StringBuilder();
				foreach (string[] valuePair in decorators)
				{
					buf.AppendFormat (" {0}={1} ",valuePair[0],valuePair[1]);
				}
				return buf.ToString(); 
			}

			private bool decoratorExists(IList decorators, string decoratorName)
			{
				bool found = false;
				foreach (string[] valuePair in decorators)
				{
					if (valuePair[0].Equals(decoratorName))
					{
						found = true;
						break;
					}
				}
				return found;
			}
		}

		#endregion // handler Classes
	
		#region members and methods
		public virtual void addMonitor(IRuleMonitor monitor)
		{
			m_monitors.addMonitor(monitor);
		}

		public virtual void removeMonitor(IRuleMonitor monitor)
		{
			m_monitors.removeMonitor(monitor);
		}

		public void stop(IApplication app) {
		  s_ruleQueue.stop();
		}

		public uint WorkerCount
		{
			get
			{
				return s_ruleQueue.WorkerCount;
			}
			set
			{
				s_ruleQueue.WorkerCount = value;
			}
		}

		#endregion

		/// <summary>
		/// Creates the queue by reflection through a constructor taking one XmlElement, which
		/// receives the QueueParams element.
		/// </summary>
		internal void defineQueueClass(string name, XmlElement el)
		{
			s_ruleQueue = (IRuleQueue) Swaf.Cmn.callCtor(name, new Type[] {typeof(XmlElement) }, new object[] { el});
		}

		protected override IApplication App 
		{ 
			get {return m_app;}
		}

		internal void defineBusinessRule(string ruleName, XmlElement typeInfo, IList decoratorNameValuePairs)
		{
			IClassFactory ct = m_app.factories["CallTypes"];

			if (typeInfo != null)
			{
				// import the node into the ruleInfo document.
				typeInfo = (XmlElement) s_ruleInfo.ImportNode(typeInfo, true);
				s_ruleInfo.DocumentElement.AppendChild(typeInfo);
			}

			try 
			{
				ICall call=null; 
				if (typeInfo != null)
				{
					// The type element's name is the call-type nickname, and the factory gets the
					// rule name and the element.
					call = (ICall)ct.createFromNickName(typeInfo.Name, new object[] {ruleName, typeInfo});
				}
				else
				{
					call = new DisabledCall();
				}
				// Configured rules take the enum's default distance; only the built-in
				// executeBizRules rule sets Local explicitly.
				CallDistanceType distType = default(CallDistanceType);
				BasicRuleInfo ruleInfo = new BasicRuleInfo(call, ruleName,distType);
        
				foreach (string[] nameValuePair in decoratorNameValuePairs)
				{
					// Each decorator is built by its attribute name, with the name, the value and
					// the rule info it decorates.
					IDecorator deco = (IDecorator) RuleDecoratorFactory.createFromNickName(nameValuePair[0],new object[]{nameValuePair[0],nameValuePair[1],ruleInfo});
					// A decorator that claims to stand in for the rule must implement
					// IRuleDecorator; otherwise it is logged and left off, and the rule is still
					// defined.
					if (deco.IsStandin && !(deco is IRuleDecorator))
					{
						m_app.Log.write("Unable to define decorator named '{0}' for rule named '{1}' due to decorator claiming to be a rule standin, but does not implement the required IRuleDecorator interface.",
							deco.Name, ruleName);						
					}
					else
					{
						ruleInfo.addDecorator(deco);
					}
				}

				addRuleDef(ruleName,ruleInfo,rules);
			}
			catch (Exception e)
			{
				// The failure is logged with the rule name and then rethrown, so the error still
				// reaches the configuration process.
				m_app.Log.write("Unable to define business rule '{0}' due to exception:\n{1}", ruleName, e);
				throw;
			}
		}

		internal void defineCompositeMonitor(string className)
		{
			m_monitors = (ICompositeMonitor) Cmn.callCtor(className);
		}

		internal void defineRuleContextType(string className)
		{
			s_ruleContextType = className;
		}

		public IRunningRule CurrentThreadRunningRule
		{
			get
			{
                return s_ruleQueue.CurrentThreadRunningRule;
			}
		}

		#region IRuleManagerEx Members

		IRuleInfo IRuleManagerEx.getRuleInfo(string ruleName)
		{
			// Explicit interface member that forwards to the inherited ruleInfo lookup.
			return this.ruleInfo (ruleName);
		}

		#endregion
	}


	//Required for the dynamic rule registration.
	//It is a hardcoded call to run the given callRules and pass any results back.
	internal class CallRulesBizRule
	{
		/// <summary>
		/// One parsed call: rule name, serialized parameter text and the type used to deserialize
		/// it.
		/// </summary>
		private class CallInfo
		{
			public string RuleName;
			public string RuleParam;
			public string ParamType;

			public CallInfo(string ruleName, string ruleParam, string paramType)
			{
				RuleName = ruleName;
				RuleParam = ruleParam;
				ParamType = paramType;
			}

		}
		/// <summary>
		/// Parses callInfo, deserializes each parameter by its ParamType and runs the rules. For
		/// example, "RuleName=A&amp;RuleName=B" builds two-element name and parameter arrays and
		/// makes one batched execute call. A single rule is executed directly, and zero rules
		/// throw.
		/// </summary>
		public static IResults execute(IApplication app, IRuleContext context, string callInfo)
		{
			IList callsToMake = processCallInfo(callInfo);

			//Check for the pass through case... there is only 1 call to make,
			//then just call it instead of calling executeRules...
			if (callsToMake.Count > 1)
			{
				string[] ruleNameList = new string[callsToMake.Count];
				object[] ruleParamList = new object[callsToMake.Count];

				int j = 0;
				foreach(CallInfo ci in callsToMake)
				{
					ruleNameList[j] = ci.RuleName;
					ruleParamList[j] = Swaf.Serialization.deserialize(ci.ParamType, ci.RuleParam);
					j++;
				}
				
				//execute all rules.
				return ((ISimpleRuleExecutor)app.ruleMgr).execute(ruleNameList, ruleParamList);
			}
			else if (callsToMake.Count == 1)
			{
				CallInfo ci = (CallInfo) callsToMake[0];
				return ((ISimpleRuleExecutor)app.ruleMgr).execute(ci.RuleName, Swaf.Serialization.deserialize(ci.ParamType, ci.RuleParam));
			}
			else
			{
				throw new Exception(String.Format("No rules were specified to be called.  Make sure the callInfo is formated in the proper format.  callInfo given was: {0}", callInfo));
			}
		}

		/// <summary>
		/// Instance entry matching the executeBizRules name registered in checkConfigStatus; it
		/// only forwards to the static execute.
		/// </summary>
		public IResults executeBizRules(IApplication app, IRuleContext context, string callInfo)
		{
			return execute(app, context, callInfo);
		}

		private static IList processCallInfo(string callInfo)
		{
			//Remove extra identifier if it exists.
			//callInfo should be in the format of:
			//RuleName=<RuleName>[&Param=<paramValue>[&ParamType=<paramTypeValue>][&RuleName=<RuleName2>...]
			IList calls = new ArrayList();

			if (callInfo.StartsWith(Swaf.Call.MessagingRuleMgrCall.RuleMessageIdentifier))
			{
				// Replace removes every occurrence of the identifier, not only the leading one.
				callInfo = callInfo.Replace(Swaf.Call.MessagingRuleMgrCall.RuleMessageIdentifier,"");
			}

			// Splits on '&' unless it begins an HTML character reference such as &amp;, &#38; or
			// &#x26;. For example, "RuleName=A&Param=x&amp;y" yields "RuleName=A" and
			// "Param=x&amp;y", and the parameter decodes to "x&y".
			string[] pairs = System.Text.RegularExpressions.Regex.Split(callInfo, "&(?!(?:[a-zA-Z][a-zA-Z0-9]*|#[0-9]+|#[xX][0-9a-fA-F]+);)");
            
			CallInfo ci = new CallInfo(null , null, null);

			// The first RuleName fills the starting CallInfo, and each later one starts a new
			// CallInfo. Each RuleName adds the current one to the list, so Param and ParamType
			// apply to the latest rule. Keys are matched without regard to case, and unknown keys
			// are ignored.
			bool firstRuleNameFound = false;
			foreach(string pair in pairs)
			{
				string[] valuePair = processPair(pair);

				if (String.Compare(valuePair[0], "rulename", true) == 0)
				{
					if (firstRuleNameFound)
					{
						//Add the previously created call info to the list
						//Now create the next one and set it as the call Info to continue filling in setting
						//params
						ci = new CallInfo(System.Web.HttpUtility.HtmlDecode(valuePair[1]), null, null);
					}
					else
					{
						ci.RuleName = valuePair[1];
						firstRuleNameFound = true;
					}
					calls.Add(ci);
				}
				else if (String.Compare(valuePair[0],"param", true) == 0)
				{
					ci.RuleParam = System.Web.HttpUtility.HtmlDecode(valuePair[1]);
				}
				else if (String.Compare(valuePair[0], "paramtype", true) == 0)
				{
					ci.ParamType = System.Web.HttpUtility.HtmlDecode(valuePair[1]);
				}
			}
			return calls;
		}

		/// <summary>
		/// Splits at the first '=' only, so "Param=a=b" gives "Param" and "a=b". A pair without '='
		/// throws, and so do an empty callInfo and a trailing '&amp;', since each leaves an empty
		/// pair.
		/// </summary>
		private static string[] processPair(string pair)
		{
			int i = pair.IndexOf('=');
			if (i == -1)
			{
				throw new Exception(String.Format("Bad format of callInfo.  Must contain name/value pairs.  One pair doesn't contain an =: {0}", pair));
			}
			string[] rtn = new string[] {pair.Substring(0, i), pair.Substring(i + 1)};
			return rtn;

		}
	}
}
