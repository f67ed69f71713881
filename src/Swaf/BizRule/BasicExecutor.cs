/*
 * Runs named business rules by wrapping each request in a call-and-result holder and placing it on
 * a static rule queue shared by all executors; callers then either wait on the returned group or
 * get a callback. Names resolve through ruleInfo, which checks the rules dictionary and then an
 * optional dynamic register call, and getRuleInfo wraps the resolved ICall in a fresh
 * SingleCallAndResult. While s_isStartup is set, rules live in a plain Hashtable; afterwards a
 * "rule_versioning" dictionary replaces it and the startup entries are copied across.
 * BasicRuleGroup is itself an executor that queues its rules with itself as parent, counts added
 * and completed rules, and reports completion up to its parent through calcWaitGroup.
 */
using System;
using System.Data;
using System.Collections;
using System.Threading;
using System.Xml;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using Swaf.Container;
using Swaf.Call;
using System.Diagnostics;

namespace Swaf.BizRule {
	public abstract class BasicExecutor : MarshalByRefObject, IRuleExecutor, ISimpleRuleExecutor {

		public BasicExecutor() {
		}

		public static IRuleQueue RuleQueue {
			get { return s_ruleQueue; }
		}

		/// <summary>
		/// Start execution of a rule.  Rule execution is scheduled and executing asynchronously.  Results are
		/// retrieved when requested.
		/// </summary>
		/// <param name="ruleName">Definition name of the rule.</param>
		/// <param name="callParams">The input value(s) to use in rule execution.</param>
		/// <returns>results</returns>
		public virtual IResults execute(string ruleName, params object[] callParams) {
			// A single object[] argument is unwrapped so both call forms give the rule the same
			// arguments; for example {new object[]{1, 2}} becomes {1, 2}.
			if (callParams != null && callParams.Length == 1 && callParams[0] is object[])
				callParams = (object[]) callParams[0];
			return execute(createNewContext(), ruleName, callParams);
		}

		public IResults simpleExecute(string ruleName, params object[] callParams) {
			return execute(ruleName, callParams);
		}

		/// <summary>
		/// Start execution of a rule.  Rule execution is scheduled and executing asynchronously.  Results are
		/// retrieved when requested.
		/// </summary>
		/// <param name="context">IRuleContext</param>
		/// <param name="ruleName">Definition name of the rule.</param>
		/// <param name="callParams">The input value(s) to use in rule execution.</param>
		/// <returns>results</returns>
		public virtual IResults execute(IRuleContext context, string ruleName, params object[] callParams) {
			BasicRuleInfo info = ruleInfo(ruleName);
			return execute(context, info, callParams);
		}

		/// <summary>
		/// Errors from lookup or queuing come back inside a BasicResults instead of being thrown.
		/// enqueue sets created through the ref parameter, and when it comes back false this waits
		/// non-deep on the returned group before handing back results.
		/// </summary>
		protected virtual IResults execute(IRuleContext context, BasicRuleInfo ruleInfo, params object[] callParams) {
			try {
				bool created = true;
				SingleCallAndResult results = getRuleInfo(ruleInfo);
				IRuleGroup ruleGroup = s_ruleQueue.enqueue(ruleInfo, results, context, ParentRuleGroup, (object) callParams, ref created);

				if (!created)
					ruleGroup.waitForCompletion(false);

				return results;
			}
			catch (Exception ex) {
				return new BasicResults(ex);
			}
		}


		/// <summary>
		/// Start execution of a rule.  Rule execution is scheduled and executed asynchronously.  Results are returned
		/// via callback method.
		/// </summary>
		/// <param name="ruleName">Definition name of the rule</param>
		/// <param name="callback">The callback method will be called when rule execution is complete</param>
		/// <param name="callParams">The input value(s) to the rule.</param>
		public virtual IRuleGroup executeAsync(string ruleName, object callback, string callbackMethod, object callParams) {
			return executeAsync(createNewContext(), ruleName, callback, callbackMethod, callParams);
		}

		public IRuleGroup executeAsync(string ruleName, object callback, string callbackMethod, params object[] callParams) {
			return executeAsync(ruleName, callback, callbackMethod, (object)callParams);
		}

		public IRuleGroup executeAsync(IRuleContext context, string ruleName, object callback, string callbackMethod, params object[] callParams) {
			return executeAsync(context, ruleName, callback, callbackMethod, (object)callParams);
		}

		/// <summary>
		/// Start execution of a rule.  Rule execution is scheduled and executed asynchronously.  Results are returned
		/// via callback method.
		/// </summary>
		/// <param name="context">ruleContext</param>
		/// <param name="ruleName">Definition name of the rule</param>
		/// <param name="callback">The callback method will be called when rule execution is complete</param>
		/// <param name="callParams">The input value(s) to the rule.</param>
		public virtual IRuleGroup executeAsync(IRuleContext context, string ruleName, object callback, string callbackMethod, object callParams) {
			try {
				ICall callbackCall = null;

				if(callback != null) {
					callbackCall = new ObjectCall(callback, callbackMethod);
					// If the calling thread holds an ICallbackQueue in its "CallbackQueue" data
					// slot, the callback is routed through that queue instead of being invoked
					// directly.
					ICallbackQueue cbQ = (ICallbackQueue) Thread.GetData(Thread.GetNamedDataSlot("CallbackQueue"));
					if(cbQ != null ) {
						callbackCall = new CallbackQueueCall(cbQ, callbackCall);
					}
				}
				
				

				ICallResults results = null;

				// A SingleCallAndResult with call info passed as callParams is reused as the
				// results holder: its stored results become the real parameters and are cleared
				// before queuing.
				if ( callParams is SingleCallAndResult  ){
					SingleCallAndResult singleCR = (SingleCallAndResult) callParams;
					if ( singleCR.CallInfo != null ) {
						callParams = singleCR.CallResults;
						singleCR.setResults(null, null);
						results = singleCR;
					}
				}


				if ( results == null )
					results = getRuleInfo(ruleName);

				return s_ruleQueue.enqueue(ruleInfo(ruleName), results, context, ParentRuleGroup, callbackCall, callParams);
			}
			catch (Exception) {
				throw;
			}
		}

		/// <summary>
		///  Start execution of several rules.  Rule execution is scheduled and executed asynchronously.  Results are
		///  retrieved when requested.
		/// </summary>
		/// <param name="ruleNames">Rule names</param>
		/// <param name="callParams">Each object in callParams is associated with the rule in the same index of ruleName</param>
		public virtual IResults execute(string[] ruleNames, object[] callParams) {
			// ruleNames and callParams are parallel arrays, and callParams must be at least as
			// long. The first rule's enqueue creates the group, the remaining rules are run
			// through that group so they share it, and the group is returned as the results once
			// all of them finish.
			System.Diagnostics.Debug.Assert(ruleNames.Length > 0);

			IRuleContext context = createNewContext();
			int nbrRules = ruleNames.Length;
			IRuleGroup group = s_ruleQueue.enqueue(ruleInfo(ruleNames[0]), getRuleInfo(ruleNames[0]), context,
				                                   ParentRuleGroup, (ICall) null, callParams[0]);
			for(int i = 1; i < nbrRules; i++)
				((ISimpleRuleExecutor) group).execute(context, ruleNames[i], null, "", callParams[i]);
			group.waitForCompletion(false);
			return group;
		}

		public IResults execute(string ruleName, ICollection callParams, bool multiCall) {
			return execute(createNewContext(), ruleName, callParams, multiCall);
		}

		public IResults execute(IRuleContext context, string ruleName, ICollection callParams, bool multiCall) {
			ICallResults results = getRuleInfo(ruleName);
			bool created;
			IRuleGroup group;

			// A call that supports multi-call receives the whole collection as one MultiCallInfo
			// in a single queued entry; otherwise each element is queued separately below.
			if (results.CallInfo.WorksWithMultiCall) {
				created = true;
				group = s_ruleQueue.enqueue(ruleInfo(ruleName), results, context, ParentRuleGroup, new MultiCallInfo(callParams), ref created);
				if (!created)
					group.waitForCompletion(false);
				return group;
			}
			created = false;
			group = null;
			// With an empty collection no group is created and group stays null, so there is then
			// nothing to wait for.
			foreach (Object callObject in callParams)
				if (group == null)
					group = s_ruleQueue.enqueue((IRuleInfo) rules[ruleName], results, context, ParentRuleGroup, callObject, ref created);
				else
					((ISimpleRuleExecutor) group).execute(context, ruleName, null, null, callObject);
			if (group != null)
				group.waitForCompletion(false);
			return group;
		}

		/// <summary>
		/// All rules run in a child group of the context's group, created with maintainResults
		/// true, and the method waits for that group before returning it.
		/// </summary>
		public virtual IResults execute(IRuleContext context, string[] ruleNames, object[] callParams) {
			IRuleGroup group = context.RuleGroup.createChildGroup(true);
			int nbrRules = ruleNames.Length;
			for(int i = 0; i < nbrRules; i++)
				((ISimpleRuleExecutor) group).execute(context, ruleNames[i], null, "", callParams[i]);
			group.waitForCompletion(false);
			return group;
		}

		public virtual IRuleGroup[] executeAsync(string[] ruleName, object[] callParams, object callback, string callbackMethod) {
			return null;
		}

		public IRuleGroup executeAsync(string ruleCallInfo, object callback, string callbackMethod) {
			// The call-info string becomes the parameter of a rule named "executeBizRules".
			return executeAsync("executeBizRules", callback, callbackMethod, ruleCallInfo);
		}

		public IResults execute(string ruleCallInfo) {
			// The lookup does not throw, so a string that is not a rule name is handed to
			// CallRulesBizRule as call-info text; a known name runs with no parameters.
			BasicRuleInfo ruleInfo = this.ruleInfo(ruleCallInfo, false);
			if (ruleInfo == null)
			{
				return CallRulesBizRule.execute(App, createNewContext(), ruleCallInfo);
			}
			else
			{
				return execute(createNewContext(), ruleInfo);
			}
		}
		public IResults remoteExecute(string ruleName, string remoteUrl, params object[] callParams) {
			// Synchronous form: the remote rule is queued without a callback and the group is
			// waited on, non-deep, before it is returned.
			IRuleGroup group = remoteExecuteAsync(ruleName, remoteUrl, null, "", callParams);
			group.waitForCompletion(false);
			return group;
		}

		public IRuleGroup remoteExecuteAsync(string ruleName, string remoteUrl, object callback, string callbackMethod, params object[] callParams) {
			try {
				ICall callbackCall = null;

				if(callback != null) {
					callbackCall = new ObjectCall(callback, callbackMethod);
					ICallbackQueue cbQ = (ICallbackQueue) Thread.GetData(Thread.GetNamedDataSlot("CallbackQueue"));
					if(cbQ != null ) {
						callbackCall = new CallbackQueueCall(cbQ, callbackCall);
					}
				}
				
				

				// A one-off rule info for the remote call, with WAN distance; it is not added to
				// the rules dictionary.
				BasicRuleInfo info = new BasicRuleInfo(new RemotingRuleMgrCall(remoteUrl, ruleName, true),
					                   ruleName, CallDistanceType.wan);
				return s_ruleQueue.enqueue(info, new SingleCallAndResult(info.CallInfo), createNewContext(),
					   ParentRuleGroup, callbackCall, (object) callParams);
			}
			catch (Exception) {
				throw;
			}
		}

		public IResults remoteExecute(string[] ruleNames, string remoteUrl, params object[][] callParams) {
			return null;
		}

		/// <summary>
		/// An unknown name already throws inside ruleInfo; the exception here covers a rule info
		/// found without a call.
		/// </summary>
		protected internal virtual SingleCallAndResult getRuleInfo(string ruleName) {
			BasicRuleInfo info = ruleInfo(ruleName);
			ICall call = info.CallInfo;
			if (call != null)
				return new SingleCallAndResult(call);
			
			throw new BadRuleNameException(App.resMgr.getMessage("getRuleInfo.string.ruleName", ruleName));
		}

		protected internal virtual SingleCallAndResult getRuleInfo(BasicRuleInfo rule) {
			ICall call = rule.CallInfo;
			
			if (call != null)
				return new SingleCallAndResult(call);
			
			throw new BadRuleNameException(App.resMgr.getMessage("getRuleInfo.BasicRuleInfo.ruleName", rule.Name));
		}


		/// <summary>
		/// The rules dictionary is checked first, then the dynamic register, which is called with
		/// the name as its only argument. An exception from the register is kept and attached as
		/// the inner exception only when throwException is set; otherwise a miss returns null.
		/// </summary>
		protected BasicRuleInfo ruleInfo(string ruleName, bool throwException) {
			Exception dynamicRuleRegisterException = null;
			BasicRuleInfo ri = (BasicRuleInfo) rules[ruleName];

			if ( ri == null && s_dynamicRuleRegister != null ) {
				try {
					ri = (BasicRuleInfo)s_dynamicRuleRegister.call(new Object[]{ruleName});
				}
				catch ( Exception dynEx ) {
					dynamicRuleRegisterException = dynEx;
				}
			}

			if (ri == null && throwException) {
				if ( dynamicRuleRegisterException != null )  {
					throw new BadRuleNameException(String.Format("Request rule information was not found for rule: {0}",  ruleName),
						dynamicRuleRegisterException);
				}
				else {
					throw new BadRuleNameException(String.Format("Request rule information was not found for rule: {0}",  ruleName));
				}
			}
			return ri;
		}

		protected BasicRuleInfo ruleInfo(string ruleName) {
			return ruleInfo(ruleName, true);
		}

		protected abstract Swaf.IApplication App {
			get;
		}

		internal IDictionary rules {
			get {
				if ( s_isStartup ) {
					if ( s_startupRules == null ) {
						s_startupRules = new Hashtable();
					}
					return s_startupRules;
				}
				else {
					if ( s_rules == null ) {
						// On the first access after startup the dictionary comes from the factory,
						// and the startup entries are copied through addRuleDef so expirations
						// carry over; s_startupRules is cleared but stays non-null.
						s_rules = (IDictionary) Application.currentApp.factories["Dictionaries"].createFromNickName("rule_versioning");
				
						if ( s_startupRules != null ) {
							// Copy the startup rules to the new rule dictionary
							foreach (DictionaryEntry de in s_startupRules ) {
								addRuleDef((string)de.Key, ((IRuleInfo) de.Value), s_rules);
							}
							s_startupRules.Clear();
						}
					}		
					return s_rules;
				}
			}
		}

		/// <summary>
		/// A BasicRuleInfo with an expiration goes through INameAddressSupport.put when the map
		/// supports it; every other case is a plain indexer store that overwrites any entry with
		/// the same key.
		/// </summary>
		internal void addRuleDef(string key, IRuleInfo info, IDictionary map) {
			if ( info is BasicRuleInfo && map is INameAddressSupport ) {
				string expiration = ((BasicRuleInfo) info).Expiration;
				if ( expiration != null )
					((INameAddressSupport)map).put(key, info, expiration);
				else
					map[key] = info;
			}
			else
				map[key] = info;
		}

		protected IRuleContext createNewContext() {
			// The context type is constructed by name with App as its single IApplication
			// argument.
			return (IRuleContext) Cmn.callCtor(s_ruleContextType, appType, App);
		}

		/// <summary>
		/// The base executor queues rules with no parent group; BasicRuleGroup overrides this to
		/// return itself.
		/// </summary>
		protected virtual IRuleGroup ParentRuleGroup {
			get { return null; }
		}

		protected static IRuleQueue s_ruleQueue;
		protected static IDictionary s_rules;
		protected static IDictionary s_startupRules;
		protected static bool s_isStartup = false;
		protected static string s_ruleContextType = "BasicRuleContext";
		protected static ICall s_dynamicRuleRegister = null;

		public static string CACHE_THREAD_SLOT_NAME = "SwafWorkerThreadCache";
		protected static XmlDocument s_ruleInfo;
		private static Type[] appType = new Type[] { typeof(IApplication ) };
	}

}
namespace Swaf.BizRule.ThreadedQueue {

	/// <summary>
	/// A group that is also an executor: every rule it starts is queued with this group as parent.
	/// m_totalRules and m_rulesCompleted are updated with Interlocked, and their difference
	/// together with the children's counts decides when waiters are released.
	/// </summary>
	public class BasicRuleGroup : BasicExecutor, IRuleGroup, IRuleExecutor, ISimpleRuleExecutor, IResults, IRuleGroupControl {

		public BasicRuleGroup(IRuleGroupControl parentGroup) {
			m_parentGroup = parentGroup;
		}

		protected override Swaf.IApplication App {
			get { return MainRequest.App; }
		}

		protected override IRuleGroup ParentRuleGroup {
			get { return this; }
		}


		protected internal override SingleCallAndResult getRuleInfo(string ruleName) {
			return base.getRuleInfo(ruleName);
		}

		/// <summary>
		/// Both semaphores are created on first use with a count of zero; deep waits, which include
		/// child groups, use their own semaphore.
		/// </summary>
		protected Semaphore getWaitSem(bool deepWait) {
			if ( deepWait ) {
				if ( m_deepGroupWaitSem == null )
					m_deepGroupWaitSem = new Semaphore(0);
				return m_deepGroupWaitSem;
			}

			if ( m_groupWaitSem == null )
				m_groupWaitSem = new Semaphore(0);
				
			return m_groupWaitSem;
		}

		/// <summary>
		/// Creates a fresh holder for the named rule and presets callParam as its results value
		/// with no exception.
		/// </summary>
		internal SingleCallAndResult ownerWantsRuleInfo(string ruleName, object callParam) {
			SingleCallAndResult all = base.getRuleInfo(ruleName);
			all.setResults(callParam, null);
			return all;
		}

		/// <summary>
		/// On a queue worker thread the wait does not block; it keeps calling processSingleElement
		/// on that worker until the count reaches zero, so this thread can itself process queued
		/// work while it waits.
		/// </summary>
		public virtual void waitForCompletion(bool deepWait) {
			int nbrLeft = getNotDoneRuleCount(deepWait);
			if ( nbrLeft != 0 ) {
				Worker w = (Worker) System.Threading.Thread.GetData(((RuleQueue)RuleQueue).WorkerSlot);
				if ( w != null ) {
					nbrLeft = getNotDoneRuleCount(deepWait);
					while ( nbrLeft > 0 ) {
						nbrLeft = getNotDoneRuleCount(deepWait);
						w.processSingleElement(false);
					}
				}
				else {
					// Other threads wait on the semaphore for up to 1000 ms at a time; on success
					// they release it again so other waiters also pass, and on timeout they
					// recheck the count. Exceptions are swallowed and the loop retries.
					try{
						int cnt = 15;

						do {
							try {
								Semaphore waitSem = getWaitSem(deepWait);
								nbrLeft = getNotDoneRuleCount(deepWait);

								if(nbrLeft != 0 ) {
									if(waitSem.acquire(1000)) {
										waitSem.release();
										break;
									}
								}
								else
									break;
							}
							catch(Exception) {
							}
						}while(cnt >= 0);
					}
					catch(Exception) {
					}
				}
			}
		}

		/// <summary>
		/// Walks up the parents until it reaches the one that is an IInitialRequest.
		/// </summary>
		public IInitialRequest MainRequest {
			get {
				if ( m_parentGroup is IInitialRequest )
					return (IInitialRequest) m_parentGroup;
				else
					return m_parentGroup.Group.MainRequest;
			}
		}

		public void continueExecution() {
		}

		public void pauseExecution() {
		}

		public void cancelExecution() {
		}
		
		#region IResults Members

		public int TotalRules {
			get { return m_totalRules; }
		}

		public int RulesCompletedCount {
			get { return m_rulesCompleted; }
		}

		/// <summary>
		/// With maintainResults a ResultsRuleGroup is created, otherwise a plain BasicRuleGroup;
		/// both are registered as children so deep counts include them.
		/// </summary>
		public virtual IRuleGroup createChildGroup(bool maintainResults) {
			IRuleGroup group;
			if ( maintainResults )
				group = new ResultsRuleGroup(this);
			else
				group = new BasicRuleGroup(this);
			addChildRuleGroup(group);
			return group;
		}

		public void addChildRuleGroup(IRuleGroup child) {
			lock (this) {
				ChildRuleGroups.addTail(child);
			}
		}

		public int numberOfResults {
			get { return 0; }
		}

		public object CallResults {
			get { return null; }
		}

		public object getCallResults(int index) {
			return null;
		}

		public Exception ExceptionInfo{
			get {return null;}
		}
		
		public string getXml() {
			return "";
		}

		public Exception getExceptionInfo(int index) {
			return null;
		}

		#endregion

		#region IRuleGroupControl Members

		/// <summary>
		/// Completion is counted before calcWaitGroup runs, so the recount already includes this
		/// rule.
		/// </summary>
		public void ruleCompleted() {
			Interlocked.Increment(ref m_rulesCompleted);

			calcWaitGroup(null);
		}

		public IRuleGroup Group {
			get { return this; }
		}
		#endregion

		#region IRuleGroupControl Members

		public IRuleGroup AnonymousGroup() {
			return this;
		}

		/// <summary>
		/// When the deep count reaches zero the parent is told to recount, so completion propagates
		/// up the group tree. Each semaphore that exists is released for all waiters once its own
		/// count is zero, and semaphores not yet created are skipped.
		/// </summary>
		public void calcWaitGroup(IRuleGroup child) {
			int nbrLeft = getNotDoneRuleCount(true);
			if ( nbrLeft == 0 && m_parentGroup != null )
				m_parentGroup.calcWaitGroup(this);

			if ( m_deepGroupWaitSem != null ) {
				if ( nbrLeft == 0 )
					getWaitSem(true).releaseAll();
				else
					getWaitSem(true).acquireAll(0);
			}

			if (m_groupWaitSem != null ) {
				if ( getNotDoneRuleCount(false) == 0 )
					getWaitSem(false).releaseAll();
				else
					getWaitSem(false).acquireAll(0);
			}

			
		}


		/// <summary>
		/// Example: 5 rules added, 3 completed, and one child with 1 left gives 2 for a shallow
		/// count and 3 for a deep one.
		/// </summary>
		public int getNotDoneRuleCount(bool deep) {
			if ( ! deep )
				return m_totalRules - m_rulesCompleted;

			int nbrLeft = m_totalRules - m_rulesCompleted;
			if (m_childRuleGroups != null ) {
				IRuleGroupControl lastAdded = null;
				for ( LinkedList.NodeRef node = ChildRuleGroups.Head; node != null; node = node.Next ) {
					lastAdded = (IRuleGroupControl) node.Element;
					nbrLeft += lastAdded.getNotDoneRuleCount(deep);
				}
			}
			return nbrLeft;
		}

		protected LinkedList ChildRuleGroups {
			get {
				// Locking on the group guards lazy creation of the list against concurrent adds
				// from addChildRuleGroup.
				lock (this) {
					if (m_childRuleGroups == null)
						m_childRuleGroups = new LinkedList();
					return m_childRuleGroups;
				}
			}
		}

		public void ruleAdded() {
			System.Threading.Interlocked.Increment(ref m_totalRules);
		}

		#endregion

		protected int m_totalRules = 0;
		protected int m_rulesCompleted = 0;
		protected IRuleGroupControl m_parentGroup;
		protected LinkedList m_childRuleGroups;
		protected Semaphore m_groupWaitSem;
		protected Semaphore m_deepGroupWaitSem;

	}

}
