using System;
using System.Diagnostics;
using System.Xml;

using Swaf;
using Swaf.Container;
using Swaf.Messaging;

namespace Swaf.Call
{

    /// <summary>
    /// This call allows you to send a rule call to another application via messaging
    /// The call create a message wrapper for the call including the target rule and the
    /// parameters and then send the message call.
    ///
    /// </summary>
    public class MessagingRuleMgrCall : BaseCall
    {
        //Associated MessagingHelper class name
        protected string m_provider = "";
        //Connection to messaging
        protected string m_connection = "";
        //Where to send the messages
        protected string m_destination = "";
        //Who handles replies (optional)
        protected string m_replyQueueManager = "";
        //Where to send reply messages (optional)
        protected string m_replyDestination = "";
        //In what format to send the message (formats are handled by
        //the MessagingHelper class).
        protected string m_format = "Text";


        //Store the helper
        protected IMessagingSystem m_helper;
        //Store the message body
        protected string m_msgBody;

        //Cached ClassFactory
        private static IClassFactory s_messagingSystemFactory;
        //All calls use this Identifier
        public static string RuleMessageIdentifier = "[RuleCallMessage]";

        /* The format used for the call body. */
        private static string s_callFormat = RuleMessageIdentifier +
            "rulename={0}&param={1}&paramType={2}";

        /// <summary>
        /// Use a cached version of the ClassFactory or fetch a new one
        /// </summary>
        private IClassFactory MessagingSystemFactory
        {
            get
            {
                if (s_messagingSystemFactory == null)
                    s_messagingSystemFactory = Application.currentApp.factories[
                            "MessagingSystems"];
                return s_messagingSystemFactory;
            }
        }

        /// <summary>
        /// Create the call.  The call looks like any other call definition but has spefic attributes
        /// used to define the connection to the other application
        /// </summary>

        public MessagingRuleMgrCall(string id, XmlElement initInfo)
            : base(id, initInfo)
        {
            string s = "";
            IApplication app = Application.currentApp;
            m_provider = app.resMgr.resolve(initInfo.GetAttribute("provider"));
            m_connection = app.resMgr.resolve(initInfo.GetAttribute("connection"));
            m_destination = app.resMgr.resolve(initInfo.GetAttribute("destination"));
            m_replyQueueManager = app.resMgr.resolve(initInfo.GetAttribute("replyQueueManager"));
            m_replyDestination = app.resMgr.resolve(initInfo.GetAttribute("replyDestination"));

            s = app.resMgr.resolve(initInfo.GetAttribute("format"));
            if (!s.Equals("")) m_format = s;
        }

        /// <summary>Actually perform the rule call.</summary>
        /// <param name="p">Parameters to be passed to the rule</param>
        /// <returns> The results of the rule call or null. </returns>
        /// <exception cref="CallException">Call Exception if something goes bad</exception>
        public override object call(params object[] p)
        {
            //Local variable to return
            string r = "";
            //Fetch the app pointer just once
            IApplication a = Application.currentApp;
            //Calculate the call parameter.
            object o = calcCallParams(p);
            Serialization.SerializationInfo si;
            Swaf.BizRule.IRunningRule rule = ((Swaf.BizRule.IRuleManagerEx)a.ruleMgr).CurrentThreadRunningRule;
            Swaf.BizRule.IRuleInfo ruleInfo = rule.Info;
            string encryptionAlgorithm = "none";

            //Check for encryption on the call
            if (ruleInfo.Decorators.Contains ("encrypt")) {
                GenericDecorator deco = (GenericDecorator) ruleInfo.Decorators[
                    "encrypt"];

                encryptionAlgorithm = deco.Value;
            }

            // An object[] is reduced to the actual rule parameters; a single
            // remaining parameter is serialized on its own.
            if (o.GetType() == typeof(object[]))
            {
                o = getParams (o);
                if (o != null && o.GetType () == typeof (object[]) &&
                    ((object[])o).Length == 1)
                {
                    si = Serialization.serialize(((object[])o)[0]);
                }
                else
                {
                    si = Serialization.serialize(o);
                }
            }
            else
            {
                si = Serialization.serialize(o);
            }

            string msgBody = string.Format(s_callFormat,
                                               a.resMgr.fixupForHttp(m_methodName),
                                               a.resMgr.fixupForHttp(si.SerialObject),
                                               si.TypeName);

            //Attempt to create a messaging helper classss object
            IMessagingSystem helper;
            try
            {
                helper = (Swaf.Messaging.IMessagingSystem)MessagingSystemFactory.createFromNickName(
                                                          m_provider);
            }
            catch (Exception e)
            {
                throw new CallException(
                    string.Format(
                        "Unable to create messaging helper class '{0}' for MessagingRuleMgrCall",
                        m_provider), e);
            }

            if (!m_replyDestination.Equals("") && !m_replyQueueManager.Equals(""))
                r = helper.send(msgBody, encryptionAlgorithm,
                    m_destination, m_connection, m_format, new FlexiMap(),
                    m_replyDestination, m_replyQueueManager);
            else
                helper.send(msgBody, encryptionAlgorithm, m_destination,
                    m_connection, m_format, new FlexiMap());

            // If response, then is a rulecallsuccessresponse message, which
            // can then contain the serialized RuleCallresults message.
            if (!r.Equals("")) {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml (r);

                if (doc.DocumentElement.Name.Equals("RuleCallResults")) {
                    return BasicResults.createFromXml(
                        doc.DocumentElement).CallResults;
                }
                else {
                    return doc.DocumentElement;
                }
            }
            
            return null;
        }

        /// <summary>Find the parmeters from the call OK.</summary>
        private object getParams(object p)
        {
            Type parmType = p.GetType();
            object[] pArray;
            if (!parmType.IsArray)
            {
                pArray = new object[] { p };
            }
            else
            {
                pArray = (object[])p;
            }
            try
            {
                // When the call starts with the application object, the rule
                // parameters begin at the third element.
                if (pArray.Length != 0 && pArray[0] != null &&
                    pArray[0].GetType () == typeof(Application))
                {
                    if (pArray.Length == 3)
                    {
                        if( pArray[2] == null )
                        {
                            return null ;
                        }
                        return pArray[2];
                    }
                    else
                    {
                        // Have multiple parameters, pass all of them.
                        object[] remainder = new object[pArray.Length - 2];
                        Array.Copy(pArray, 2, remainder, 0, remainder.Length);
                        return remainder;
                    }
                }
                return p;
            }
            catch (Exception e)
            {
                throw new CallException(
                    "Unable to determine the rule parameters for MessagingRuleMgrCall", e);
            }
        }

    }
}
