/*
 * Combines a rule group with a results list so each job needs one object, not two. Control,
 * counting and synchronous or remote calls are forwarded to the inner group's Group. The async
 * single-rule calls first get a SingleCallAndResult record from the inner group, add it to
 * m_results, and pass it on in place of the raw params. The IResults members read only from
 * m_results. Group answers with this object, while AnonymousGroup exposes the inner group.
 */
using System;

namespace Swaf.BizRule.ThreadedQueue
{
	/// <summary>
	/// A combined RuleGroup that will only maintain the results of the rules called in a list.
	/// It is a combination of a single rule group that then includes an embedded results manager
	/// The two parts are combined into one so that the job doesn't have to create two objects 
	/// for each bizrule group it needs.
	/// </summary>
	public class ResultsRuleGroup : MarshalByRefObject, IRuleGroup, IRuleExecutor, ISimpleRuleExecutor, IResults, IRuleGroupControl
	{
		/// <summary>
		/// Created in the constructor and never reassigned, so every forwarding member can use it
		/// without a null check.
		/// </summary>
		protected BasicRuleGroup			m_innerGroup;
		/// <summary>
		/// Filled only by addResult and the two single-object executeAsync overloads; synchronous
		/// execute results are returned to the caller and never stored here.
		/// </summary>
		protected BasicResults				m_results = new BasicResults();

		/// <summary>
		/// A null parent means this is a top-level group, so it hands itself to the inner group as
		/// the parent control instead of null.
		/// </summary>
		public ResultsRuleGroup(IRuleGroupControl parentGroup)
		{
			// if it doesn't have a parent, give it itself
			if (parentGroup == null)
				parentGroup = this;

			m_innerGroup = new BasicRuleGroup(parentGroup);
		}

		/// <summary>
		/// Lets other types in the assembly record an entry in the same list the async overloads
		/// fill.
		/// </summary>
		internal void addResult( SingleCallAndResult r )
		{
			m_results.add(r);
		}

		// IRuleGroup methods
		public virtual IInitialRequest MainRequest
		{
			get{ return m_innerGroup.MainRequest; }
		}
		public virtual IRuleGroup createChildGroup(bool maintainResults) { return m_innerGroup.createChildGroup(maintainResults); }
		/// <summary>
		/// Control calls go to the inner group's Group rather than to the inner object itself.
		/// </summary>
		public void waitForCompletion( bool deepWait )				{ m_innerGroup.Group.waitForCompletion(deepWait); }
		public void continueExecution()								{ m_innerGroup.Group.continueExecution(); }
		public void pauseExecution()								{ m_innerGroup.Group.pauseExecution(); }
		public void cancelExecution()								{ m_innerGroup.Group.cancelExecution(); }
		public int RulesCompletedCount								{ get{ return m_innerGroup.Group.RulesCompletedCount; } }
		public int TotalRules										{ get{ return m_innerGroup.Group.TotalRules;		} }

		// IResults methods
		public int numberOfResults									{ get{ return m_results.numberOfResults; } }
		/// <summary>
		/// Results and exceptions come from m_results, not from the inner group's execution state.
		/// </summary>
		public object CallResults									{ get{ return m_results.CallResults; } }
		public object getCallResults(int index)						{ return m_results.getCallResults(index); }
		public System.Exception ExceptionInfo						{ get{ return m_results.ExceptionInfo; } }
		public string getXml()										{ return m_results.getXml(); }
		public System.Exception getExceptionInfo(int index)			{ return m_results.getExceptionInfo(index); }


		// IRuleExecutor methods
		public IRuleGroup[] executeAsync(
			string[] ruleName, object[] callParams, 
			object callback, string callbackMethod)
		{
			return ((IRuleExecutor)m_innerGroup.Group).executeAsync(
				ruleName, callParams, callback, callbackMethod);
		}
		/// <summary>
		/// The IResults returned here is whatever the inner group produced; it does not join
		/// m_results.
		/// </summary>
		public IResults execute(string ruleCallInfo)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).execute(ruleCallInfo);
		}
		public IResults execute(string ruleName, System.Collections.ICollection callParams, bool multiCall)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).execute(ruleName, callParams, multiCall);
		}
		public IResults execute(IRuleContext context, string[] ruleNames, object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).execute(context, ruleNames, callParams);
		}
		public IResults execute(string[] ruleNames, object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).execute(ruleNames, callParams);
		}
		public IResults simpleExecute(string ruleName, params object[] callParams)
		{
			// callParams is already an object[], so it binds to the params overload as the array
			// itself, one element per rule argument.
			return this.execute(ruleName, callParams);
		}
		public IRuleGroup executeAsync( string ruleCallInfo, object callback, string callbackMethod )
		{
			return ((IRuleExecutor)m_innerGroup.Group).executeAsync(ruleCallInfo, callback, callbackMethod);
		}
		public IRuleGroup executeAsync(
			IRuleContext context, string ruleName, 
			object callback, string callbackMethod, object callParams)
		{
			// The record is added to m_results before the call starts, so entries keep call order,
			// and it travels to the inner group as the call params.
			SingleCallAndResult sr = m_innerGroup.ownerWantsRuleInfo(ruleName, callParams);
			m_results.add(sr);
			return ((IRuleExecutor)m_innerGroup.Group).executeAsync(context, ruleName, callback, callbackMethod, sr);
		}
		public IRuleGroup executeAsync(
			string ruleName, 
			object callback, string callbackMethod, object callParams)
		{
			SingleCallAndResult sr = m_innerGroup.ownerWantsRuleInfo(ruleName, callParams);
			m_results.add(sr);
			return ((IRuleExecutor)m_innerGroup.Group).executeAsync(ruleName, callback, callbackMethod, sr);
		}
		public IRuleGroup executeAsync(string ruleName, object callback, string callbackMethod, params object[] callParams)
		{
			// The (object) cast selects the single-object overload above instead of this params
			// one, so the whole array becomes one callParams value inside the record.
			return executeAsync(ruleName, callback, callbackMethod, (object)callParams);
		}
		public IRuleGroup executeAsync(IRuleContext context, string ruleName, object callback, string callbackMethod, params object[] callParams)
		{
			// Same cast as above, routing to the context-taking single-object overload so the call
			// is recorded.
			return executeAsync(context, ruleName, callback, callbackMethod, (object)callParams);
		}
		public IResults execute(IRuleContext context, string ruleName, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).execute(context, ruleName, callParams);
		}
		public IResults execute(string ruleName, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).execute(ruleName, callParams);
		}
		public IResults remoteExecute(string ruleName, string remoteUrl, params object[] callParams)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).remoteExecute(ruleName, remoteUrl, callParams);
		}
		public IResults remoteExecute(
			string[] ruleNames, string remoteUrl, 
			params object[][] callParams)
		{
			return ((ISimpleRuleExecutor)m_innerGroup.Group).remoteExecute(ruleNames, remoteUrl, callParams);
		}
		public IRuleGroup remoteExecuteAsync(
			string ruleName, string remoteUrl, 
			object callback, string callbackMethod, params object[] callParams)
		{
			// Remote async calls are forwarded without creating a record, so their outcome never
			// reaches m_results.
			return ((IRuleExecutor)m_innerGroup.Group).remoteExecuteAsync(ruleName, remoteUrl, callback, callbackMethod, callParams);
		}

		// IRuleGroupControl methods
		public void calcWaitGroup(IRuleGroup child)	{ if (m_innerGroup != child) m_innerGroup.calcWaitGroup(child); }
		public void ruleCompleted()					{ m_innerGroup.ruleCompleted(); }
		/// <summary>
		/// Returning this lets callers that ask for the group reach the combined object with its
		/// results.
		/// </summary>
		public IRuleGroup Group
		{
			get{ return this; }
		}
		public IRuleGroup AnonymousGroup()
		{
			return m_innerGroup;
		}
		public int getNotDoneRuleCount(bool deep)
		{
			return m_innerGroup.getNotDoneRuleCount(deep);
		}
		public void ruleAdded()		{ m_innerGroup.ruleAdded(); }
	}

}
