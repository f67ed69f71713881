using System;
using System.Xml;
using System.Threading;
using Swaf;
using Swaf.Call;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Logging;

namespace Swaf.BizRule.ThreadedQueue
{
	/// <summary>An IRuleGroup abased on the rule queue established for this enterprise/application.
	/// The basic group acts as a proxy to the main group semantics, but adds specifics to help
	/// group rules for explicit waits without wait rules from clients, enhancing paraellelism.</summary>
	public class BasicRuleGroup:BasicExecutor, IRuleGroup, IRuleExecutor, ISimpleRuleExecutor, IResults, IRuleGroupControl
	{
		// parent group actually may be a BasicRuleGroup or a <see cref="WorkerBasicRuleGroup"/>.
		// hierarchical nature of groups is a bit simplistic currently, and one should
		// consider a more holistic approach to handling of group related status.
		protected IRuleGroupControl m_parentGroup = null;

		// to help establish deep waits (group waits that check all completion of any child groups), one would
		// have to examine all children continuously, which while less frequently, would still introduce cycles
		// through the rule pipe.  The soultion is to maintain a linked list of children and set them up
		// at parent wait time.
		protected LinkedList m_childRuleGroups = null;

		// metric for counting
		protected int m_totalRules = 0;
		protected int m_rulesCompleted;

		// support
		protected Semaphore m_groupWaitSem;
		protected Semaphore m_deepGroupWaitSem;

		/// <summary>ctor, typically when an owner calls this.</summary>
		/// <param name="parentGroup">May be either a <see cref="WorkerBasicRuleGroup"/> or a <see cref="BasicRuleGroup"/> in cases where a hierarchy is calculated.
		/// When the Owner constructs this, there is no parent group.</param>
		public BasicRuleGroup(IRuleGroupControl parentGroup) {
			// A null parent marks the root group; MainRequest and calcWaitGroup both rely on this.
			m_parentGroup = parentGroup;
		}

		#region BasicExecutor overrides
		/// <summary>Get the application instance.</summary>
		override protected IApplication App {
			get {
				return this.MainRequest.App;
			}
		}

		/// <summary>The parent group being managed, which can be the root group establish meaning to the interface implmeentation.
		/// In this case, we need to pass something to the requests being submitted, which specify <see cref="IRuleGroup"/> as
		/// the target - this always = this because this is our group concept.</summary>
		override protected IRuleGroup ParentRuleGroup {
			get {
				return this;
			}
		}

		/// <summary>Override the basic call becuase of the inter-mix of owner rules.</summary>
		/// <param name="ruleName">The rule's key</param>
		/// <returns>The <see cref="SingleCallAndResult"/> Item</returns>
		override internal protected SingleCallAndResult getRuleInfo(string ruleName) {
			SingleCallAndResult scr = base.getRuleInfo(ruleName);
			return scr;
		}
		#endregion

		/// <summary>  Protect access to a wait semaphore - which could be a deep or shallow wait semaphore (both of which are established
		/// at different times).</summary>
		protected Semaphore getWaitSem(bool deepWait) {
			// The two semaphores are created lazily and separately, so calcWaitGroup only signals
			// a kind once someone has asked to wait on it.
			if (deepWait) {
				if (m_deepGroupWaitSem == null) {
					m_deepGroupWaitSem = new Semaphore(0);
				}
				return m_deepGroupWaitSem;
			} else {
				if (m_groupWaitSem == null) {
					m_groupWaitSem = new Semaphore(0);
				}
				return m_groupWaitSem;
			}
		}

		/// <summary>Gets the rule's info - differently from the main getRuleInfo because
		/// it carries no callResults for the owners - which are maintained by the grups in this
		/// case.</summary>
		internal SingleCallAndResult ownerWantsRuleInfo(string ruleName, object callParam) {
			SingleCallAndResult scr = base.getRuleInfo(ruleName);
			scr.setResults(callParam, null);
			return scr;
		}


		/// <summary>Block the owning thread until done, optionally waiting for <paramref name="deepWait"/> on
		/// child groups to complete.</summary>
		virtual public void waitForCompletion(bool deepWait) {
			// Returns at once when nothing is outstanding.
			int notDoneCount = this.getNotDoneRuleCount(deepWait);
			if (notDoneCount != 0) {
				// A worker thread must not block, since that could stall the queue it depends on;
				// it runs queued elements itself until the count reaches zero.
				Worker worker = (Worker)Thread.GetData(((RuleQueue)BasicExecutor.RuleQueue).WorkerSlot);
				if (worker != null) {
					// A worker is blocked here, so we need to continue temporarily to clean out one of the pending jobs
					// if we are running long enough.  
					notDoneCount = this.getNotDoneRuleCount(deepWait);
					while (notDoneCount > 0) {
                        notDoneCount = this.getNotDoneRuleCount(deepWait);
                        worker.processSingleElement(false);
                    }
				} else {
					try {
						// failCount is never decremented, so this loop only ends on a zero count
						// or a successful acquire.
						int failCount = 15;
						do {
							try {
								Semaphore waitSem = getWaitSem(deepWait);
								notDoneCount = this.getNotDoneRuleCount(deepWait);
								if (notDoneCount == 0)
									break; // nothing left to do.

								// Try and acquire one for 1 seconds, useful for a second chances at exit without notice, which happens
								// because the rules might return before we acquire() the 
								// semaphore in the acquire call below - the acquire in this case might not not result in the blocking
								// we would like - we can't really tell.
								if (!waitSem.acquire(1000))
									continue;
								// The permit is handed back so other waiters on the same group are
								// also released.
								waitSem.release(); // let someone else have it if they like
								break; // out of the do loop
							}
							catch(Exception) {
								; 
							}
						} while(failCount >= 0);
					} catch(Exception) {
						;
					}
				}
			}
		}

		/// <summary>Interface helper method to get the basic data interface, typically defined in the child class and dealt with differently internally.</summary>
		public IInitialRequest MainRequest {
			get {
				// Walks up the parent chain until it reaches the group that is itself the initial
				// request.
				if (m_parentGroup is IInitialRequest)
					return (IInitialRequest)m_parentGroup;
				else
					return m_parentGroup.Group.MainRequest;
			}
		}

		/// <summary>NOP for the time being.  In the future perhaps we'll have the option to start/stop the queue.</summary>
		public void continueExecution() {
		}

		/// <summary>NOP for the time being.  In the future perhaps we'll have the option to start/stop the queue.</summary>
		public void pauseExecution() {
		}

		/// <summary>NOP for the time being.  In the future perhaps we'll have the option to start/stop the queue.</summary>
		public void cancelExecution() {
		}

		#region IRuleGroup Members

		/// <summary>Get the number of rules the client has asked to run for planning (progress bar) purposes.</summary>
		public int TotalRules {
			get { return m_totalRules; }
		}

		/// <summary>Get the number of rules the client has completed - of the <see cref="TotalRules"/>.</summary>
		public int RulesCompletedCount {
			get { return m_rulesCompleted; }
		}

		/// <summary>Create a child group that is easier to wait on with timeout, etc.  If <paramref name="maintainResults"/>, use <see cref="ResultsRuleGroup"/> to create the new instance.</summary>
		virtual public IRuleGroup createChildGroup(bool maintainResults) {
			IRuleGroup newGroup;
			if (maintainResults) {
				newGroup = new ResultsRuleGroup(this);
			} else {
				newGroup = new BasicRuleGroup(this);
			}
			// Registering the child lets deep waits and deep counts include its rules.
			addChildRuleGroup(newGroup);
			return newGroup;
		}

		/// <summary>Add a child for the given group.  Only usefule for deep waits, allowing the code to know all about child groups' count of
		/// rule completion.</summary>
		public void addChildRuleGroup(IRuleGroup child) {
			lock(this) {	// protect against access while changing the linked list
				ChildRuleGroups.addTail(child);
			}
		}
		#endregion

		#region IResults is implemented by this class to represent an aggregate of all results

		/// <summary>BasicRuleGroups keep no results, so this is always 0.</summary>
		public int numberOfResults {
			get { return 0; }
		}

		/// <summary>BasicRuleGroups keep no results, so this is always null.</summary>
		public object CallResults {
			get { return null; }
		}

		/// <summary>Get the results at the given index.</summary>
		public object getCallResults(int index) {
			return null;
		}

		/// <summary>BasicRuleGroups keep no results, so this is always null.</summary>
		public Exception ExceptionInfo {
			get { return null; }
		}

		/// <summary>Return an Xml image of the nested structure of group containment and the rules nested therein. </summary>
		/// <returns>XML string representing the rule hierarchy and aggregate results.</returns>
		public string getXml() {
			return "";
		}

		/// <summary>Get exception results by index.</summary>
		public Exception getExceptionInfo(int index) {
			return null;
		}
		#endregion

		#region IRuleGroupControl methods implemented for calcWaitGroup

		/// <summary>Increase the rule complete count for the containing group when any rule competes.</summary>
		public void ruleCompleted() {
			// Incremented atomically because rules complete on worker threads; the wait state is
			// then recalculated.
			Interlocked.Increment(ref this.m_rulesCompleted);
			this.calcWaitGroup(null);
		}

		/// <summary>Get access to this instance (from IRuleGroupControl or from IRuleGroup).</summary>
		public IRuleGroup Group {
			get { return this; }
		}

		/// <summary><see cref="IResults.AnonymousGroup"/></summary>
		public IRuleGroup AnonymousGroup() {
			return this; // we're never Anonymous currently - that one is reserved for the results case.
		}

		/// <summary>Recalculate the sempahore calls for waiters.</summary>
		public void calcWaitGroup(IRuleGroup child) {
			// for this group.
			int notDoneCount = getNotDoneRuleCount(true);

			// When this group and all its children are done, the parent is told so its own waiters
			// can be released.
			if (notDoneCount == 0 && this.m_parentGroup != null) {
				m_parentGroup.calcWaitGroup(this);
			}
			if (m_deepGroupWaitSem != null) {
				if (notDoneCount == 0) {
					getWaitSem(true).releaseAll();
				} else {
					// While work remains, outstanding permits are drained so waiters block until
					// completion.
					getWaitSem(true).acquireAll(0);
				}
			}
			if (m_groupWaitSem != null) {
				// Shallow waiters look only at this group's own rules, not at children.
				if (getNotDoneRuleCount(false) == 0) {
					getWaitSem(false).releaseAll();
				} else {
					getWaitSem(false).acquireAll(0);
				}
			}
		}

		/// <summary>Get count of rules that are still executing in the given group - the deep flag determines
		/// whether or not we look at child groups.</summary>
		/// <param name="deep">If true, you get check all the child rule groups as well, from this node of the recursive control.</param>
		/// <returns>Count remaining for all/sub groups</returns>
		public int getNotDoneRuleCount(bool deep) {
			if (!deep) {
				// Total added minus completed, for example 5 added and 3 completed gives 2.
				return m_totalRules - m_rulesCompleted;
			} else {
				int retVal = this.m_totalRules - this.m_rulesCompleted;
				if (m_childRuleGroups != null) {
					IRuleGroupControl cGroup = null;
					// Adds each child's deep count recursively, so nested groups all contribute.
					for(LinkedList.NodeRef td = ChildRuleGroups.Head; td != null; td = td.Next) {
						cGroup = (IRuleGroupControl)td.Element;
						retVal += cGroup.getNotDoneRuleCount(deep);
					}
				}
				return retVal;
			}
		}

		/// <summary>Helper method to protect the child rule lists in a thread-safe manner.</summary>
		protected LinkedList ChildRuleGroups {
			get {
				LinkedList list;
				lock(this) {
					if (m_childRuleGroups == null) {
						m_childRuleGroups = new LinkedList();
					}
					list = m_childRuleGroups;
				}
				return list;
			}
		}
		#endregion

		#region is called by owners of this interface (who dispactch rules) to help count the number of rules
		/// <summary>Increase the rule count for this group when a new rule is added.  
		/// Used for managing the da_waitForCompletion method.</summary>
		public void ruleAdded() {
			// Must be called before the rule can complete, otherwise the not-done count can
			// briefly go negative and release waiters early.
			Interlocked.Increment(ref this.m_totalRules);
		}
		#endregion
	}
}
