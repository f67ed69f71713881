namespace Swaf.BizRule.ThreadedQueue {
    using System;
    
    
    /// <summary>
    /// This class is responsible for holding queueing information and the worker thread
    /// that executes the rule in question.
    /// </summary>
    internal class QueueElement : IRunningRule {
        internal long m_ruleId ;
        internal Swaf.Call.ICallResults ruleInfo;
        internal object [] ruleParams;
        internal Swaf.Call.ICall m_callback ;
        internal IRuleContext context ;
        internal IRuleGroup ruleGroup ;
        internal Swaf.Container.LinkedList.NodeRef m_rulesetQueueRef ;
        protected IRuleInfo m_ruleInfo ;
        protected RuleQueue m_queue ;
        protected static long s_nextRuleId = (long) 0;
        public Swaf.Container.LinkedList.NodeRef RulesetQueuePos {
            get {
                return m_rulesetQueueRef ;
            }
            set {
                m_rulesetQueueRef = value;
            }
        }
        protected IRunningRule m_parentRule ;
        
        internal QueueElement(RuleQueue q, IRuleInfo ruleInfo, Swaf.Call.ICallResults  callInfo, IRuleContext context, 
            IRuleGroup ruleGroup, object ruleParams): this(q, ruleInfo, callInfo, context, ruleGroup, null, ruleParams) {  
        }
        
        /// <summary>
        /// Create a queue element that will execute a single queue element
        /// </summary>
        /// <param name="q"></param>
        /// <param name="ruleInfo"></param>
        /// <param name="context">Contains the necessary Rule Context to communicate environment information to the Rule</param>
        /// <param name="callback">Callback to be called after rule completion</param>
        /// <param name="ruleParams"></param>
        internal QueueElement(RuleQueue q, IRuleInfo ruleInfo, Swaf.Call.ICallResults  callInfo, IRuleContext context, 
            IRuleGroup ruleGroup, Swaf.Call.ICall callback, object ruleParams) 
            : this(q, ruleInfo, callInfo, context, ruleGroup, callback, ruleParams, true) {
        }

        internal QueueElement(RuleQueue q, IRuleInfo ruleInfo, Swaf.Call.ICallResults  callInfo, IRuleContext context, 
                IRuleGroup ruleGroup, Swaf.Call.ICall callback, object ruleParams, bool addRuleToInitialRequest) {
            // Ids come from one static counter shared by every queue; Interlocked keeps them
            // unique when several threads enqueue at once.
            m_ruleId = System.Threading.Interlocked.Increment(ref s_nextRuleId);
            m_queue = q;
            
            this.ruleInfo = callInfo;
            m_ruleInfo = ruleInfo;
            this.context = context;  // Tell queue of original context for later if the Rule wants to see the original context.
            this.ruleGroup = ruleGroup;
            m_callback = callback;
            // Slots 0 and 1 are held back for the application and rule context, which execute()
            // fills in. An array argument is spread from index 2 on, so three args give a length
            // of 5.
            if (ruleParams is object [] ) {
                object [] p = (object []) ruleParams;
                this.ruleParams = new object [p.Length+2];
                Array.Copy(p,0,this.ruleParams,2,p.Length);
            }
            else {
                // A single non-array argument, null included, goes into slot 2, which gives a
                // three-slot array.
                this.ruleParams = new Object[3] ;
                this.ruleParams[2] = ruleParams;
            }
            // Write this information to the monitor.
            IRuleMonitor mon = m_queue.Monitor ;
            if ( mon != null)
                mon.ruleEnqueued(System.DateTime.Now,(int)m_ruleId, false, callInfo.CallInfo.Id, ruleParams) ;
        }
        
        #region Execute method support
        
        /// <summary>
        /// Runs on a worker thread. The worker's current rule is saved as this rule's parent so
        /// nested rules form a chain, and the finally block puts it back.
        /// </summary>
        public void execute(Worker w) {
            m_parentRule = w.m_currentRunningRule ;
            w.m_currentRunningRule = this ;
            IRuleMonitor mon = m_queue.Monitor ;
            // currentApp is per-thread state, so it is swapped to the rule's app for the call and
            // restored in the outer finally.
            Swaf.IApplication origAppRef = Swaf.Application.currentApp ;
            try {
               object results = null ;
               Exception err = null ;
               string callId = ruleInfo.CallInfo.Id ;
               try {
                    // Assign context info into incoming paramters ;
                    // supporetd by all rules.
                    ruleParams[0] = context.App ;
                    ruleParams[1] = context ;
                    
                    // Set state indicating it rule is executing
                    // hook just before execution of a rule.
                    bool shouldExecute = true ;
                    Swaf.Application.currentApp = context.App ;
                    if ( mon != null )       
                        mon.ruleStarted(System.DateTime.Now, (int) m_ruleId,ruleInfo.CallInfo.Id, ruleParams );
                    // pre rule multi decorators
                    if ( m_ruleInfo.hasStandinDecorators == true) {
                        // Every standin decorator gets its pre hook, even after one has vetoed. A
                        // single false result is enough to skip the call.
                        foreach (Swaf.IDecorator d in m_ruleInfo.Decorators.Values) {
                            if ( d.IsStandin) {
                                if ( ! ((IRuleDecorator) d).preRuleExecution(this) ) 
                                    shouldExecute = false ;
                            }
                        }
                    }
                    // Call to actually execute the rule.
                    if ( shouldExecute )
                        results = ruleInfo.CallInfo.call(ruleParams);
                    // Set state indicating it has been executed
                    // hook just after execution of a rule.
                    if ( mon != null )
                        mon.ruleCompleted(System.DateTime.Now,(int) m_ruleId,ruleInfo.CallInfo.Id);
                } catch ( Exception  e ) {
                    // The error is kept rather than rethrown, so the post decorators can still
                    // inspect it or replace it through ref err.
                    err = e ;
                    if ( mon != null ) 
                        mon.ruleFailed( System.DateTime.Now,(int) m_ruleId,ruleInfo.CallInfo.Id, e ) ;
                }
                // post rule multi decorators
                try {
                    // Post decorators run even when the rule was skipped or threw. They can
                    // rewrite the results and error before those are stored.
                    if ( m_ruleInfo.hasStandinDecorators == true) {
                        foreach (Swaf.IDecorator d in m_ruleInfo.Decorators.Values) {
                            if ( d.IsStandin) {
                                    ((IRuleDecorator) d).postRuleExecution(this, ref results, ref err);
                            }
                        }
                    }
                    // write results back out ;
                    ruleInfo.setResults(results,err);
                } finally {
                    // Release reference to ICall since it contains a living swaf object 
                    // which should not live after the execution of a rule.
                    ((Swaf.SingleCallAndResult) ruleInfo).setCallInfo(null);
                    // IF exists, signal at there is a new completed rule. 
                    if (ruleGroup != null)
                        ((IRuleGroupControl) ruleGroup).ruleCompleted() ;
                }
                
                // The callback runs only after the results are stored and the group has been
                // signalled. A failing callback is logged and does not change the recorded
                // outcome.
                if ( m_callback != null) {
                    try {
                        m_callback.call(ruleInfo); 
                    } catch ( Exception ) {
                        // ruleInfo.CallInfo was set to null in the finally block above, so this
                        // message line uses the call id saved before execution.
                        context.App.Log.println(-1,context.App.resMgr.getMessage("BusinessRules.Rules.CallbackFailure",  
                            callId,m_callback.ToString() ) );
                        // rule has been completed. and results written back out
                        // if callback is the cause of failing, 
                        // note it, but do not mark rule as failed.
                    }
                }
            } finally {
                // Restores the thread's app and running-rule chain even if the callback or the
                // bookkeeping throws.
                Application.currentApp = origAppRef ;
                w.m_currentRunningRule = m_parentRule ;
                m_parentRule = null  ;
            }
        }
        #endregion
        
        #region IRunningRule interface
        
        internal IRunningRule CurrentRule { get { return this ; }}
        
        public long UniqueId { get { return m_ruleId ; }}
        
        public string decoratorValue(string decoratorName, string defaultValue) {
            try {
                // Any lookup failure, or an empty or null decorator value, yields defaultValue.
                if ( m_ruleInfo.Decorators.Contains(decoratorName)) {
                    string val = ((Swaf.IDecorator) m_ruleInfo.Decorators[decoratorName]).Value;
                    return (val == null || val == string.Empty) ? defaultValue : val;
                }
                else 
                    return defaultValue ;
            } catch ( Exception) {
                    return defaultValue ;
            }
        }
        
        public string decoratorValue(string decoratorName) {
            return decoratorValue(decoratorName,null);
        }
        
        /// <summary>
        /// Assigning null removes the entry from the context rather than storing a null.
        /// </summary>
        public object this[string name]  {
            get {
                return context.@get(name); 
            }
            set {
                if ( value != null ) 
                    context.put(name, value); 
                else 
                    context.put(name,null,"remove"); 
            }
        }
        public IRuleInfo Info { get { return m_ruleInfo ; }}
        public IRunningRule Parent { get { return m_parentRule ; }}
        public object [] inputParams { get { return ruleParams ; }}

    #endregion
    }
}
