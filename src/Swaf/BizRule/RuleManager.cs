/*
 * Manages business-rule definitions and the queue that runs them, all built while configuration is
 * read. registerForConfig resets the shared s_ state and registers nested handlers for the
 * threading, rule-group, rule and dynamic-registration elements. As those elements are read, each
 * handler calls back into this manager to create the rule queue, composite monitor, context type,
 * decorated rule definitions or dynamic register call. checkConfigStatus must run after loading
 * ends: it closes the startup phase, attaches the monitors to the queue, fails when no queue
 * exists, and adds the internal executeBizRules rule.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Xml;
using System.Diagnostics;
using System.Text;

using Swaf.Config;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Call;
using Swaf.Logging;

namespace Swaf.BizRule{
/// <summary>
/// A rule manager provide management and control of business rules.
/// </summary>
public class RuleManager : BasicExecutor, IRuleManager, IConfigPartner, IRuleManagerEx
{
    /// <summary>
    /// Created from the CompositeMonitorClass element; addMonitor and removeMonitor expect it to
    /// exist, and checkConfigStatus hands it to the rule queue.
    /// </summary>
    protected ICompositeMonitor m_monitors;

    protected IApplication m_app;

    private const string SECURITY_DECORATOR = "security";

    /// <summary>
    /// Filled lazily on first use of RuleDecoratorFactory and cleared at each configuration start,
    /// so a reload looks the factory up again.
    /// </summary>
    private static IClassFactory s_ruleDecoratorFactory = null;

    public static IClassFactory RuleDecoratorFactory
    {
        get
        {
            // Resolved through Application.currentApp rather than m_app, and cached after the
            // first lookup.
            if (s_ruleDecoratorFactory == null)
                s_ruleDecoratorFactory = Application.currentApp.factories["BizRuleDecorators"];
            return s_ruleDecoratorFactory;
        }
    }

    


    public virtual void registerForConfig(IConfigManager config)
    {
        // Ensure that we start configuration loading fresh:
        s_ruleQueue = null;
        s_ruleDecoratorFactory = null;
        s_isStartup = true;
        // Starts with only an empty RuleTypeInfo root; defineBusinessRule appends each enabled
        // rule's call element here, and RuleInfoXML returns the whole document.
        s_ruleInfo = new XmlDocument();
        s_ruleInfo.LoadXml("<RuleTypeInfo/>");
        s_rules = null;
        s_startupRules = null;
        s_dynamicRuleRegister = null;

        // Each handler keeps a reference to this manager and calls its internal define methods as
        // matching elements are read.
        config.registerHandler("...<ThreadingConfig> <CompositeMonitorClass>",
                new CompositeMonitorConfigHandler(this));

        config.registerHandler("...<ThreadingConfig> <RuleContextClass>",
                new RuleContextConfigHandler(this));

        config.registerHandler("...<ThreadingConfig> <RuleQueueClass>",
                new ThreadingConfigHandler(this));

        config.registerHandler("...<BusinessRules>",
                new RuleGroupConfigHandler(this));

        config.registerHandler("...<BusinessRule>",
                new BusinessRuleConfigHandler(this));
        
        config.registerHandler("...<DynamicRuleRegister>",
                new DynamicRuleRegistrationHandler(this));
    }

    public void checkConfigStatus()
    {
        s_isStartup = false;

        // A missing queue is fatal here, because stop, WorkerCount and CurrentThreadRunningRule
        // all use s_ruleQueue without checking it for null.
        if (s_ruleQueue != null)
            s_ruleQueue.Monitor = m_monitors;
        else
            throw new BadConfigException("No Rule queue was defined or able to be created for the rule manager.  The system cannot start until it can be created.  Ensure, that the <ThreadingConfig><RuleQueueClass> element is specified in the configuration.");

        // define an internal business rule called executeBizRules
        IClassFactory callfact = m_app.factories["CallTypes"];
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<LocalClass name='Swaf.BizRule.CallRulesBizRule,SwafCore' />");
        // Builds executeBizRules as a LocalClass call on CallRulesBizRule with an in-domain
        // distance and no decorators; rules from configuration get an unknown distance and at
        // least a security decorator.
        ICall call = (ICall)callfact.createFromNickName("LocalClass", s_executeRuleName, doc.DocumentElement);
        BasicRuleInfo info = new BasicRuleInfo(call, s_executeRuleName, CallDistanceType.inDomain);
        addRuleDef(s_executeRuleName, info, rules);
    }

    internal ICall dynamicRuleRegister
    {
        get {return s_dynamicRuleRegister;}
        set {s_dynamicRuleRegister = value;}
    }

    /// <summary>
    /// Holds every imported rule type element under the single RuleTypeInfo root, returned as one
    /// string.
    /// </summary>
    public string RuleInfoXML
    {
        get
        {
            return s_ruleInfo.OuterXml;
        }
    }
    
    //**************************************************
    public RuleManager(IApplication app)
	{
        m_app = app;
	}

    /// <summary>
    /// The assertion fires only in debug builds; otherwise, calling this before a
    /// CompositeMonitorClass element was read fails when the null m_monitors is dereferenced.
    /// </summary>
    public virtual void addMonitor(IRuleMonitor monitor)
    {
        Debug.Assert(m_monitors != null);
        m_monitors.addMonitor(monitor);
    }

    public virtual void removeMonitor(IRuleMonitor monitor)
    {
        Debug.Assert(m_monitors != null);
        m_monitors.removeMonitor(monitor);
    }

    public void stop(IApplication app)
    {
        s_ruleQueue.stop();
    }

    /// <summary>
    /// Gets or sets the number of worker threads used to process rules submitted as IRuleMessages.
    /// </summary>
    public uint WorkerCount
    {
        get { return s_ruleQueue.WorkerCount; }
        set { s_ruleQueue.WorkerCount = value; }
    }

    //***************************************************
    internal void defineQueueClass(string name, XmlElement el)
    {
        // Creates the queue through its constructor that takes one XmlElement, passing the
        // QueueParams child that the threading handler found.
        s_ruleQueue = (IRuleQueue)Cmn.callCtor(name,
                                               new Type[] { typeof(XmlElement) },
                                               el);
    }


    protected override IApplication App
    {
        get
        {
            return m_app;
        }
    }

    /// <summary>
    /// Turns one BusinessRule entry into a registered rule: a null typeInfo, which marks a disabled
    /// rule, yields a DisabledCall; otherwise the call factory builds the call from the element's
    /// own name. Each decorator pair is then created and attached before the rule is added.
    /// </summary>
    internal void defineBusinessRule(string ruleName, XmlElement typeInfo, IList decoratorNameValuePairs)
    {
        
        IClassFactory callfact = m_app.factories["CallTypes"];

        if (typeInfo != null)
        {
            // The element is copied into s_ruleInfo before the call is built, so the call receives
            // the copy that document owns, and the entry stays in RuleInfoXML even when creating
            // the call fails.
            typeInfo = (XmlElement)s_ruleInfo.ImportNode(typeInfo, true);
            s_ruleInfo.DocumentElement.AppendChild(typeInfo);
        }

        try
        {
            ICall rule = null;
            if (typeInfo != null)
                rule = (ICall)callfact.createFromNickName(typeInfo.Name, ruleName, typeInfo);
            else
                rule = new DisabledCall();

            CallDistanceType dist = CallDistanceType.unknown;
            BasicRuleInfo ruleInfo = new BasicRuleInfo(rule, ruleName, dist);
            foreach (string[] dec in decoratorNameValuePairs)
            {
                // The pair's name selects the factory entry and is passed on again, together with
                // its value and the rule info being built.
                IDecorator decorator = (IDecorator)RuleDecoratorFactory.createFromNickName(
                        dec[0], dec[0], dec[1], ruleInfo);
                // A decorator that claims to stand in for the rule must implement IRuleDecorator;
                // if it does not, it is logged and left off, and the rule is still defined without
                // it.
                if (decorator.IsStandin && !(decorator is IRuleDecorator))
                    m_app.Log.write("Unable to define decorator named '{0}' for rule named '{1}' due to decorator claiming to be a rule standin, but does not implement the required IRuleDecorator interface.",
                        decorator.Name, ruleName);
                else
                    ruleInfo.addDecorator(decorator);
            }

            addRuleDef(ruleName, ruleInfo, rules);

        }
        catch(Exception ex)
        {
            m_app.Log.write("Unable to define business rule '{0}' due to exception:\n{1}", ruleName, ex);
            // Rethrown after logging, so the handler's caller sees the failure; an exception
            // raised before addRuleDef leaves the rule unregistered.
            throw;
        }
    }

    internal void defineCompositeMonitor(string className)
    {
        // Plain assignment, so if several entries are read the last one wins.
        m_monitors = (ICompositeMonitor)Cmn.callCtor(className);
    }

    internal void defineRuleContextType(string className)
    {
        // Stores only the class name; no instance is created here.
        s_ruleContextType = className;
    }

    public IRunningRule CurrentThreadRunningRule
    {
        get { return s_ruleQueue.CurrentThreadRunningRule; }
    }

    public IRuleInfo getRuleInfo(string ruleName)
    {
        return ruleInfo(ruleName);
    }
        
    public IRuleInfo getRuleInfo(string name, bool throwException)
    {
        return ruleInfo(name, throwException);
    }
    
    //*****************************************************************
    private static string s_executeRuleName = "executeBizRules";
 
    //*************************************************
    //* configuration loading class.
    //*
    private class ThreadingConfigHandler : ConfigHandler
    {
        protected static string[] s_legalAttributes = new string[]{"class"};
        public override void executeBefore(IConfigElement configInfo)
        {
            IApplication app = (IApplication)configInfo.Context["app"];
            configInfo.checkIllegalAttributes(s_legalAttributes);
            String className = configInfo.getAttribute("class");

            try
            {
                XmlElement el = configInfo.Element;
                // Queue settings come from a QueueParams child of the RuleQueueClass element.
                XmlElement qparams = Cmn.findChildWithName(el, "QueueParams");
                enclosingInstance.defineQueueClass(className, qparams);
                Application.currentApp.Log.println(
                    99998,
                    "Read configuration entry for RuleManager Rule Queue Class {0}",
                    className);
            }
            catch(Exception ex) // thrown from constructor
            {
            // Failures from looking up the child or running the queue constructor are reported
            // through xmlError with a resource message naming the class, rather than escaping the
            // handler.
            xmlError( configInfo.Context,
                      app.resMgr.getMessage("BusinessRules.Threading.BadClassDefinition",
                                            className),
                      ex );
            }
        }

        private RuleManager enclosingInstance;
        public ThreadingConfigHandler(RuleManager enclosingInstance)
        {
            this.enclosingInstance = enclosingInstance;
        }
    }
    //*************************************************
    //* configuration loading class.
    //*
    private class BusinessRuleConfigHandler : ConfigHandler
    {
        protected static string[] s_legalAttributes = new string[]{"name", "disabled"};
        public override void executeBefore(IConfigElement configInfo)
        {
            IApplication app = (IApplication)configInfo.Context["app"];
            // Every attribute other than name and disabled is returned and used as a decorator
            // name/value pair, read later as dec[0] and dec[1].
            IList decoratorPairs = configInfo.checkUnknownAttributes(s_legalAttributes);
            
            // make sure security decorator exists
            if (!decoratorExists(decoratorPairs, SECURITY_DECORATOR))
                decoratorPairs.Add(new string[] { SECURITY_DECORATOR, "enabled" });

            string name = configInfo.getAttribute("name");
            // bool.Parse accepts only true or false, ignoring case and surrounding spaces; any
            // other text throws FormatException. A missing attribute counts as false.
            bool disabled = bool.Parse( configInfo.getAttribute("disabled", "false") );
            XmlElement el = configInfo.Element;

            XmlElement callEl = null;
            // Only the first child element describes the call; later sibling elements are ignored,
            // and text and comment nodes are skipped.
            foreach (XmlNode nd in el.ChildNodes)
                if (nd is XmlElement)
                {
                    callEl = (XmlElement)nd;
                    break;
                }

            // A missing call element is an error only for enabled rules; a disabled rule is passed
            // a null type info even when it has a call element, so defineBusinessRule gives it a
            // DisabledCall.
            if (callEl == null && !disabled)
                xmlError(configInfo.Context,
                        app.resMgr.getMessage("BusinessRules.Rules.BadRuleDefinition",
                                              name));
            else
            {
                enclosingInstance.defineBusinessRule(name, disabled ? null : callEl, decoratorPairs);
                Application.currentApp.Log.println(
                    99998,
                    "\tDefined Business Rule {0}, typeInfo={1}, decorators=({2})",
                    name,
                    callEl==null? "" : callEl.OuterXml,
                    decoratorString(decoratorPairs));
            }
        }

        private string decoratorString(IList decorators)
        {
            StringBuilder decoratorString = new StringBuilder();
            foreach (string[] dec in decorators)
            {
                // Writes each pair as name=value padded with spaces, so the default security pair
                // appears as " security=enabled ".
                decoratorString.AppendFormat(" {0}={1} ", dec[0], dec[1]);
            }
            return decoratorString.ToString();
        }

        private bool decoratorExists(IList decorators, String decoratorName)
        {
            bool found = false;
            foreach (string[] dec in decorators)
            {
                // The comparison is case-sensitive, so an attribute named Security does not match,
                // and the default security pair is added alongside it.
                if (dec[0].Equals(decoratorName))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        private RuleManager enclosingInstance;
        public BusinessRuleConfigHandler(RuleManager enclosingInstance)
        {
            this.enclosingInstance = enclosingInstance;
        }
    }

    //*************************************************
    //* configuration loading class.
    //*
    private class CompositeMonitorConfigHandler : ConfigHandler
    {
        protected static string[] s_legalAttributes = new string[]{"class"};
        public override void executeBefore(IConfigElement configInfo)
        {
            
            IApplication app = (IApplication)configInfo.Context["app"];
            configInfo.checkIllegalAttributes(s_legalAttributes);
            String className = configInfo.getAttribute("class");
            enclosingInstance.defineCompositeMonitor(className);
            Application.currentApp.Log.println(
                99998,
                "Read configuration entry for Rule Manager Composite Monitor {0}",
                className);
        }

        private RuleManager enclosingInstance;
        public CompositeMonitorConfigHandler(RuleManager enclosingInstance)
        {
            this.enclosingInstance = enclosingInstance;
        }
    }

    //*************************************************
    //* configuration loading class.
    //*
    private class RuleContextConfigHandler : ConfigHandler
    {
        protected static string[] s_legalAttributes = new string[]{"class"};
        public override void executeBefore(IConfigElement configInfo)
        {
            
            IApplication app = (IApplication)configInfo.Context["app"];
            configInfo.checkIllegalAttributes(s_legalAttributes);
            String className = configInfo.getAttribute("class");
            enclosingInstance.defineRuleContextType(className);
            Application.currentApp.Log.println(
                99998,
                "Read configuration entry for Rule Context Type {0}",
                className);
        }

        private RuleManager enclosingInstance;
        public RuleContextConfigHandler(RuleManager enclosingInstance)
        {
            this.enclosingInstance = enclosingInstance;
        }
    }
    //*************************************************
    //* configuration loading class.
    //*
    private class DynamicRuleRegistrationHandler : ConfigHandler
    {
        public override void executeBefore(IConfigElement configInfo)
        {
            IApplication app = (IApplication)configInfo.Context["app"];
            IClassFactory callfact = Application.currentApp.factories["CallTypes"];
            // Only the first child element is used, built by the call factory under the name
            // DynamicRuleRegister; with no child element the register stays as before, which is
            // null after registerForConfig.
            foreach (XmlNode nd in configInfo.Element.ChildNodes)
            {
                if (nd is XmlElement)
                {
                    enclosingInstance.dynamicRuleRegister = 
                        (ICall)callfact.createFromNickName(nd.Name,
                                                    "DynamicRuleRegister", (XmlElement)nd);
                    Application.currentApp.Log.println(
                        99999,
                        "DynamicRuleRegistration enabled to use ICall {0}", nd.OuterXml);
                    break;
                }
            }
        }

        private RuleManager enclosingInstance;
        public DynamicRuleRegistrationHandler(RuleManager enclosingInstance)
        {
            this.enclosingInstance = enclosingInstance;
        }
    }
    //*************************************************
    //* configuration loading class.
    //*
    private class RuleGroupConfigHandler : ConfigHandler
    {
        protected static string[] s_legalAttributes = new string[] { "httpPort", "tcpPort", "name", "visibility" };
        public override void executeBefore(IConfigElement configInfo)
        {
            // name defaults to empty and visibility to public; this handler only logs them.
            string groupName = configInfo.getAttribute("name", "");
            string visibility = configInfo.getAttribute("visibility", "public");

            Application.currentApp.Log.println(
                99999,
                "Rule Group ({0}) was defined with a visibility of {1}",
                groupName, visibility);
        }

        public override void executeAfter(IConfigElement configInfo)
        {
            // Drops the rms entry from the shared configuration context when the group element
            // ends, so the entry does not carry over to later groups.
            configInfo.Context.Remove("rms");
        }

        private RuleManager enclosingInstance;
        public RuleGroupConfigHandler(RuleManager enclosingInstance)
        {
            this.enclosingInstance = enclosingInstance;
        }
    }
}
}
