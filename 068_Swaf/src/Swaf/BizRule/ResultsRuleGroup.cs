/*
 * Pairs a BasicRuleGroup, which does the grouping and execution work, with a BasicResults list
 * that collects calls made through this wrapper. Most rule-group, executor and control members
 * forward to the inner group, usually through its Group property. The IResults members read only
 * from the local results list. Of the execute overloads, only the two that take a callback and a
 * single callParams object record anything here. They ask the inner group for a
 * SingleCallAndResult, add it to the results, and pass that entry on in place of callParams.
 */
using System;
using System.Collections;
using Swaf.Call;
using Swaf.Data;
using Swaf.Cmn;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Xml;
using Swaf.Errors;

namespace Swaf.BizRule
{
	/// <summary>
	/// Forwarding class that does nothing but forward requests to an inner class
	/// </summary>
	public class ResultsRuleGroup : MarshalByRefObject, IRuleGroup, IResults, IRuleGroupControl
	{
		/// <summary>
		/// Does the real grouping work; most members below forward to it, many through its Group
		/// property rather than directly.
		/// </summary>
		protected BasicRuleGroup m_innerGroup;
		/// <summary>
		/// Created with the object, so results can be added from construction onward; it holds one
		/// entry per call recorded through this wrapper or through addResult.
		/// </summary>
		protected BasicResults m_results = new BasicResults();

		public ResultsRuleGroup(IRuleGroupControl parentGroup)
		{
			// A null parent makes this wrapper the inner group's parent control, so the inner
			// group is never built with a null parent.
			if (parentGroup == null)
				parentGroup = this;
			m_innerGroup = new BasicRuleGroup(parentGroup);
		}

		/// <summary>
		/// RuleQueue uses this to attach the call info when it creates a new top-level or child
		/// group for a call.
		/// </summary>
		internal void addResult(SingleCallAndResult r)
		{
			this.m_results.add(r);
		}

		#region IRuleGroup implementation
		public virtual IInitialRequest MainRequest
		{get {return this.m_innerGroup.MainRequest;}	}

		public virtual IRuleGroup createChildGroup(bool maintainResults)
		{	return m_innerGroup.createChildGroup(maintainResults);	}
			
		public void waitForCompletion(bool deepWait)
		{	  m_innerGroup.Group.waitForCompletion(deepWait);	}

		public void continueExecution()
		{	  m_innerGroup.Group.continueExecution();	}

		public void pauseExecution()
		{	  m_innerGroup.Group.pauseExecution();	}

		public void cancelExecution()
		{	  m_innerGroup.Group.cancelExecution();	}

		public int RulesCompletedCount
		{get {return m_innerGroup.Group.RulesCompletedCount;}	}

		public int TotalRules
		{get {return m_innerGroup.Group.TotalRules;}	}
		#endregion

		#region IResults Members
		public int numberOfResults
		{ get {return this.m_results.numberOfResults;}	}

		public object CallResults
		{	get {return m_results.CallResults;}	}

		public object getCallResults(int index)
		{	return m_results.getCallResults(index);	}

		public Exception ExceptionInfo
		{	get {return m_results.ExceptionInfo;}	}

		public string getXml()
		{	return m_results.getXml();	}

		public Exception getExceptionInfo(int index)
		{	return m_results.getExceptionInfo(index);	}
		#endregion

		#region IRuleExecutor Members

		public IRuleGroup[] execute(string[] ruleName, object[] callParams, object callback, string callbackMethod)
		{
			return m_innerGroup.Group.execute(ruleName, callParams, callback, callbackMethod);
		}

		public Swaf.IResults execute(string ruleCallInfo)
		{	return m_innerGroup.Group.execute(ruleCallInfo);	}

		public Swaf.IResults execute(string ruleName, System.Collections.ICollection callParams, bool multiCall)
		{	return m_innerGroup.Group.execute(ruleName, callParams, multiCall);	}

		public Swaf.IResults execute(IRuleContext context, string[] ruleNames, object[] callParams)
		{	return m_innerGroup.Group.execute(context, ruleNames, callParams);}

		public Swaf.IResults execute(string[] ruleNames, object[] callParams)
		{	return m_innerGroup.Group.execute(ruleNames, callParams);	}

		public IRuleGroup execute(string ruleCallInfo, object callback, string callbackMethod)
		{	return m_innerGroup.Group.execute(ruleCallInfo, callback, callbackMethod);}

		public IRuleGroup execute(IRuleContext context, string ruleName, object callback
			, string callbackMethod, object callParams)
		{
			// The entry is added to the results before the call is handed on, and that same object
			// is then passed as the call parameters. This keeps the recorded entry and the
			// executed call linked.
			SingleCallAndResult res = m_innerGroup.ownerWantsRuleInfo(ruleName, callParams);
			m_results.add(res);
			return m_innerGroup.Group.execute(context, ruleName, callback, callbackMethod, res);
		}

		public IRuleGroup execute(string ruleName, object callback
			, string callbackMethod, object callParams)
		{
			// Same record-then-execute order as the context overload above, without a rule
			// context.
			SingleCallAndResult res = m_innerGroup.ownerWantsRuleInfo(ruleName, callParams);
			m_results.add(res);
			return m_innerGroup.Group.execute(ruleName, callback, callbackMethod, res);
		}

		public Swaf.IResults execute(IRuleContext context, string ruleName, params object[] callParams)
		{	return m_innerGroup.Group.execute(context, ruleName, callParams);	}

		public Swaf.IResults execute(string ruleName, params object[] callParams)
		{	return m_innerGroup.Group.execute(ruleName, callParams);	}
		#endregion

		#region IRuleGroupControl Members

		/// <summary>
		/// Skips the call when the child is the inner group itself, so the inner group is never
		/// asked to compute a wait group for itself.
		/// </summary>
		public void 	calcWaitGroup(IRuleGroup child)
		{if(m_innerGroup != child) m_innerGroup.calcWaitGroup(child);	}

		public void ruleCompleted()
		{	m_innerGroup.ruleCompleted();}

		/// <summary>
		/// Returns this wrapper rather than the inner group, so holders of the control interface
		/// get the recording view; AnonymousGroup below exposes the inner group directly.
		/// </summary>
		public IRuleGroup Group
		{	get{return this;}	}

		public IRuleGroup AnonymousGroup()
		{	return m_innerGroup;	}

		public int getNotDoneRuleCount(bool deep)
		{	return m_innerGroup.getNotDoneRuleCount(deep); }

		
		#endregion

		/// <summary>
		/// Forwards the notice so the inner group's count includes rules enqueued against this
		/// wrapper; RuleQueue calls it after adding each queue element.
		/// </summary>
		public void ruleAdded()
		{ m_innerGroup.ruleAdded(); }
	}
}
