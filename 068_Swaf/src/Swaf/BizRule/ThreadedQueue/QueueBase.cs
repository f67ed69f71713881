/*
 * Defines IDEBUG and an internal call-state enum. Also declares a rule-group contract for
 * reporting added and completed rules, computing wait groups and counting unfinished rules.
 */
#define IDEBUG
using Swaf.Container;
using Swaf.Validation;
using Swaf.CodeGen;
using Swaf.BizRule;
using Swaf.BizObj;

using namesCheck = Swaf.BizRule.RuleNameChecker;

namespace Swaf.BizRule.ThreadedQueue {
	enum CallType{ enqueued, started, completed, failed }		
	public interface IRuleGroupControl {
		void calcWaitGroup(IRuleGroup child);
		void ruleCompleted();
		IRuleGroup Group { get; }
		int getNotDoneRuleCount(bool deep);
		void ruleAdded();
		IRuleGroup AnonymousGroup();	
	}
}
