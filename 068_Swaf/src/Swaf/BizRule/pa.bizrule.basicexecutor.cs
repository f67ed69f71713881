/*
 * Runs business rules by name, either synchronously or through a shared rule queue with callbacks.
 * Each entry point turns a rule name into a BasicRuleInfo, wraps its call info in a fresh
 * SingleCallAndResult, and enqueues it on s_ruleQueue with a rule context. Rule definitions, the
 * queue and the dynamic lookup hook are static, so every executor instance and subclass shares
 * them. Rule lookup reads a startup dictionary while s_isStartup is set, and otherwise reads a
 * versioning dictionary. The versioning dictionary takes over the startup entries the first time
 * it is read.
 */
using System;
using System.Web;
using System.Collections;
using System.Threading;
using SwafException = Swaf.Exception;
using Swaf.Container;
using Swaf.Call;
using Swaf.Msg.HTTP;
using Swaf.Factory;

namespace Swaf.BizRule {
    /// <summary>
    /// Subclasses must supply App, which is used for contexts and error messages, and may override
    /// ParentRuleGroup to place new work under an existing group.
    /// </summary>
    public abstract class BasicExecutor: MarshalByRefObject, IRuleExecutor, ISimpleRuleExecutor {
        /// <summary>
        /// Selects which dictionary the rules property returns. While this is true, definitions
        /// collect in s_startupRules.
        /// </summary>
        static protected bool s_isStartup = false;
        /// <summary>
        /// Type name that createNewContext resolves and constructs for each new context.
        /// </summary>
        static protected string s_ruleContextType = "BasicRuleContext";
        /// <summary>
        /// Optional fallback that ruleInfo calls with a rule name when the dictionary has no entry.
        /// Its results are not stored back into the dictionary.
        /// </summary>
        static protected ICall s_dynamicRuleRegister = null;
        /// <summary>
        /// Constructor signature used by createNewContext: a single IApplication argument.
        /// </summary>
        static Type[] appType = new Type[]{typeof(IApplication)};
        protected static IRuleQueue s_ruleQueue;

        protected static IDictionary s_rules;
        protected static IDictionary s_startupRules;
        protected abstract IApplication App {
            get;
        }
        protected static System.Xml.XmlDocument s_ruleInfo;
        public static string CACHE_THREAD_SLOT_NAME = "SwafWorkerThreadCache";
        public BasicExecutor() {
        }
        public static IRuleQueue RuleQueue {
            get {
                return BasicExecutor.s_ruleQueue;
            }
        }
        /// <summary>
        /// This is simplest and cheapest version of an execute method which is what
        /// is needed the most as most of the execution of rules is from within a
        /// rule itself and CallrulesBizRule.
        /// </summary>
        public virtual IResults execute(string ruleName, params object[] callParams) {
            // Unwraps an argument array that arrived as a single element. For example,
            // execute("r", (object)new object[]{1, 2}) runs the rule with the two arguments 1 and
            // 2. As a consequence, a lone object[] argument can never reach the rule unwrapped.
            if(callParams != null && callParams.Length == 1 && callParams[0] is object[]) {
                callParams = (object[])callParams[0];
            }
            return execute(createNewContext(), ruleName, callParams);
        }

        public virtual IResults execute(IRuleContext context, string ruleName, params object[] callParams) {
            // The lookup happens outside the next overload's try block, so an unknown name throws
            // BadRuleNameException here rather than coming back as results.
            BasicRuleInfo info = ruleInfo(ruleName);
            return execute(context, info, callParams);
        }

        protected virtual IResults execute(IRuleContext context, BasicRuleInfo ruleInfo, params object[] callParams) {
            try {
                // enqueue may clear this flag through ref. The caller blocks on the group only
                // when it is cleared.
                bool firstCall = true;
                SingleCallAndResult results = getRuleInfo(ruleInfo);
                IRuleGroup group = s_ruleQueue.enqueue(ruleInfo, results, context, ParentRuleGroup, callParams, ref firstCall);
                if(!firstCall) {
                    group.waitForCompletion(false);
                }
                return results;
            }
            catch (System.Exception e) {
                // Failures after lookup, such as a rule with no call info, are returned as a
                // results object holding the exception instead of being thrown.
                return new BasicResults(e);
            }
        }

        public virtual IRuleGroup execute(string ruleName, object callback, string callbackMethod, object callParams) {
            return execute(createNewContext(), ruleName, callback, callbackMethod, callParams);
        }

        public virtual IRuleGroup execute(IRuleContext context, string ruleName, object callback, string callbackMethod, object callParams) {
            try {
                ICall target = null;
                if(callback != null) {
                    target = new ObjectCall(callback, callbackMethod);
                    // are we in a Callback queue
                    ICallbackQueue callbackQueue = (ICallbackQueue)Thread.GetData(Thread.GetNamedDataSlot("CallbackQueue"));
                    if(callbackQueue != null) {
                        target = new CallbackQueueCall(callbackQueue, target);
                    }
                }
                ICallResults results = null;
                // A SingleCallAndResult that already has call info is reused as the result holder.
                // Its stored results become the call parameters, and then it is cleared. The
                // parameters are read before setResults(null, null) wipes them.
                if(callParams is SingleCallAndResult) {
                    SingleCallAndResult rI = (SingleCallAndResult)callParams;
                    if(rI.CallInfo != null) {
                        callParams = rI.CallResults;
                        rI.setResults(null, null);
                        results = rI;
                    }
                }
                if(results == null) {
                    results = getRuleInfo(ruleName);
                }
                return s_ruleQueue.enqueue((BasicRuleInfo)ruleInfo(ruleName), results, context, ParentRuleGroup, target, callParams);
            }
            catch (System.Exception) {
                throw;
            }
        }

        public virtual IResults execute(string[] ruleNames, object[] callParams) {
            IRuleContext context = createNewContext();
            int maxCall = ruleNames.Length;
            // The first rule creates the group and the rest join it. callParams needs at least as
            // many entries as ruleNames, and an empty ruleNames array fails at index 0.
            IRuleGroup group = s_ruleQueue.enqueue(ruleInfo(ruleNames[0]), getRuleInfo(ruleNames[0]), context, ParentRuleGroup, null, callParams[0]);
            for(int i = 1; i < maxCall; i++) {
                group.execute(context, ruleNames[i], null, "", callParams[i]);
            }
            group.waitForCompletion(false);
            return group;
        }

        public IResults execute(string ruleName, ICollection callParams, bool multiCall) {
            return execute(createNewContext(), ruleName, callParams, multiCall);
        }
        public IResults execute(IRuleContext context, string ruleName, ICollection callParams, bool multiCall) {
            ICallResults results = getRuleInfo(ruleName);
            bool firstCall = true;
            // A rule that accepts multi-call gets the whole collection in one enqueue. Any other
            // rule is enqueued once per element into a shared group.
            if(results.CallInfo.WorksWithMultiCall) {
                IRuleGroup group = s_ruleQueue.enqueue(ruleInfo(ruleName), results, context, ParentRuleGroup, new MultiCallInfo(callParams), ref firstCall);
                if(!firstCall) {
                    group.waitForCompletion(false);
                }
                return group;
            }
            else {
                // Clearing the flag here does not decide the wait below; the per-element path
                // waits whenever a group exists.
                firstCall = false;
                IRuleGroup group = null;
                foreach(object par in callParams) {
                    if(group == null) {
                        group = s_ruleQueue.enqueue((BasicRuleInfo)this.rules[ruleName], results, context, ParentRuleGroup, par, ref firstCall);
                    }
                    else {
                        group.execute(context, ruleName, null, null, par);
                    }
                }
                // An empty collection never creates a group, so there is then nothing to wait for.
                if(group != null) {
                    group.waitForCompletion(false);
                }
                // For an empty collection this returns null.
                return group;
            }
        }

        public virtual IResults execute(IRuleContext context, string[] ruleNames, object[] callParams) {
            // Unlike the context-free overload, these rules run in a child of the context's own
            // group, so they stay tied to the caller's rule group.
            IRuleGroup group = context.RuleGroup.createChildGroup(true);
            int maxCall = ruleNames.Length;
            for(int i = 0; i < maxCall; i++) {
                group.execute(context, ruleNames[i], null, "", callParams[i]);
            }
            group.waitForCompletion(false);
            return group;
        }

        public virtual IRuleGroup[] execute(string[] ruleName, object[] callParams, object callback, string callbackMethod) {
            return null;
        }

        public IRuleGroup execute(string ruleCallInfo, object callback, string callbackMethod) {
            // Hands the XML text as the single parameter to the rule registered as
            // "executeBizRules", so it runs asynchronously with the given callback.
            return execute("executeBizRules", callback, callbackMethod, ruleCallInfo);
        }
        /// <summary>
        /// This version executes exactly like a CALL XML element.  The format can be a single rule xml element
        /// or a group of rules xml element.
        /// </summary>
        /// <param name="ruleCallInfo">either a CALL element or a SIMPLECALL element.</param>
        public IResults execute(string ruleCallInfo) {
            // The text is first tried as a plain rule name without throwing. When it is not a
            // known or dynamically resolved name, it is parsed as CALL XML instead.
            BasicRuleInfo info = ruleInfo(ruleCallInfo, false);
            if(info == null) {
                return CallRulesBizRule.execute(App, createNewContext(), ruleCallInfo);
            }
            else {
                return execute(createNewContext(), info);
            }
        }

        protected internal virtual SingleCallAndResult getRuleInfo(string ruleName) {
            BasicRuleInfo rule = ruleInfo(ruleName);
            ICall info = rule.CallInfo;
            if(info != null) {
                // A new holder is built on each call, so concurrent executions of the same rule
                // never share a results object.
                return new SingleCallAndResult(info);
            }
            throw new BadRuleNameException(App.resMgr.getMessage("getRuleInfo.string.ruleName", ruleName));
        }

        protected internal virtual SingleCallAndResult getRuleInfo(BasicRuleInfo rule) {
            ICall info = rule.CallInfo;
            if(info != null) {
                return new SingleCallAndResult(info);
            }
            throw new BadRuleNameException(App.resMgr.getMessage("getRuleInfo.BasicRuleInfo.ruleName", rule.Name));
        }

        protected BasicRuleInfo ruleInfo(string ruleName, bool throwException) {
            System.Exception exconstring = null;
            // The dictionary is checked first, and the dynamic register is asked only on a miss.
            BasicRuleInfo info = (BasicRuleInfo)rules[ruleName];
            if(info == null) {
                if(s_dynamicRuleRegister != null) {
                    try {
                        info = (BasicRuleInfo)s_dynamicRuleRegister.call(ruleName);
                    }
                    catch (System.Exception e) {
                        // The exception is kept so it can become the inner exception below. When
                        // throwException is false, it is dropped and null is returned.
                        exconstring = e;
                    }
                }
            }
            if(info == null && throwException) {
                if(exconstring != null) {
                    throw new BadRuleNameException(String.Format("Request rule information was not found for rule: {0}", ruleName), exconstring);
                }
                else {
                    throw new BadRuleNameException(String.Format("Request rule information was not found for rule: {0}", ruleName));
                }
            }
            return info;
        }

        protected BasicRuleInfo ruleInfo(string ruleName) {
            return ruleInfo(ruleName, true);
        }

        internal IDictionary rules {
            get {
                // While startup is active, definitions go to a plain Hashtable that is created on
                // first use.
                if(s_isStartup) {
                    if(s_startupRules == null) {
                        s_startupRules = new Hashtable();
                    }
                    return s_startupRules;
                }
                else {
                    if(s_rules == null) {
                        // On first access after startup, the versioning dictionary is built from
                        // the factory. Startup definitions are copied in through addRuleDef so
                        // that expirations apply, and then the startup map is emptied.
                        s_rules = (IDictionary)Application.currentApp.factories["Dictionaries"].createFromNickName("rule_versioning");
                        if(s_startupRules != null) {
                            foreach(DictionaryEntry de in s_startupRules) {
                                addRuleDef((string)de.Key, (IRuleInfo)de.Value, s_rules);
                            }
                            s_startupRules.Clear();
                        }
                    }
                    return s_rules;
                }
            }
        }
        internal void addRuleDef(string key, IRuleInfo info, IDictionary map) {
            // Only a BasicRuleInfo with a non-null Expiration, stored into a map that supports
            // INameAddressSupport, is put with that expiration. Every other entry is a plain
            // indexer assignment, which replaces any existing entry under the same key.
            if(info is BasicRuleInfo && map is INameAddressSupport) {
                string expiration = ((BasicRuleInfo)info).Expiration;
                if(expiration != null) {
                    ((INameAddressSupport)map).put(key, info, expiration);
                    return;
                }
            }
            map[key] = info;
        }
        protected IRuleContext createNewContext() {
            // Builds the context type named by s_ruleContextType through its IApplication
            // constructor, passing this executor's App.
            return (IRuleContext)Cmn.callCtor(s_ruleContextType, appType, App);
        }
        protected virtual IRuleGroup ParentRuleGroup {
            get {
                // The base class has no parent group, so work it enqueues starts at the top level.
                return null;
            }
        }
    }
}
