/*
 * Gives a business process with no detail or update rules and one "GatherProductInfo" action.
 * Triggering the action starts the "getAmazonInfoForProducts" rule through executeAsync. The rule
 * receives the "pid" value from the process state.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;

using Alronia;

namespace AmazonEcs.Gui
{
	public class AmazonEcsGatherProductInfoBizProc : BaseBusinessProcess
	{
		public AmazonEcsGatherProductInfoBizProc(ActiveBizProc procState)
			:base(procState)
		{
		}

		protected override void setupRuleNames()
		{
		}

		public override Privileges CurrentEditPrivilege 
		{ 
			get{ return Privileges.ReadOnly | Privileges.Edit; } 
		}

		public void startProductGatheringProcess()
		{
			// "pid" is read from the process state when the action fires, and it follows two null
			// arguments.
			base.App.ruleMgr.executeAsync("getAmazonInfoForProducts", 
						null, null, m_procState["pid"]);
		}

		protected override void setupActions()
		{
			base.setupActions(); 
			// actions for this BizProc...
			Actions.addAction(new GenericAction("GatherProductInfo", 
				true, new ActionTrigger(startProductGatheringProcess), 
				this)); 
		}
	}
}
