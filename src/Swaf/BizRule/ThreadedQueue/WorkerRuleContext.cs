using System.Threading;
using Swaf;
using Swaf.Container;

namespace Swaf.BizRule.ThreadedQueue
{
	/// <summary>Special <see cref="BasicRuleContext"/> to handle <see cref="IRuleGroup"/> creation
	/// by way of <see cref="IRuleExecutor.addRule"/>.  When a worker is used, the current <see cref="IRuleGroup"/>
	/// needs to be check differently.</summary>
	public class WorkerRuleContext:BasicRuleContext
	{
		/// <summary>ctor.</summary>
		public WorkerRuleContext(IApplication app)
			: base(app) {
		}

		/// <summary>ctor.</summary>
		public WorkerRuleContext(IApplication app, IRuleContext parentContext)
			: base(app, parentContext) {

		}

		/// <summary>Special handling since WorkerRuleContext holds the 
		/// <see cref="IRuleGroup"/> that is currently executing, 
		/// which when a worker is being used, is different (not the current group, but the worker's current group).</summary>
		override public IRuleGroup RuleGroup {
			get {
				Worker worker = (Worker)Thread.GetData(Thread.GetNamedDataSlot("RuleQueueWorker"));
				// Threads that are not queue workers have no current group and get null.
				if (worker == null)
					return null;
				return worker.CurrentRuleGroup.Group;
			}
		}

		/// <summary>Create a subcontext off this one configured primarily to handle nested rule groups.</summary>
		/// <returns>The <see cref="IRuleContext"/> created</returns>
		override public IRuleContext createSubContext() {
			// Sub contexts keep the worker lookup and chain to this context as parent.
			return new WorkerRuleContext(m_app, this as IRuleContext);
		}
	}
}
