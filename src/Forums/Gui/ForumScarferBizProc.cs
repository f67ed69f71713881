using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;
using Swaf.Security;
using Alronia.Gui;
using eCom;

namespace Forums.Gui {
	/// <summary>the business process that starts and stops the forum scarf.</summary>
	public class ForumScarferBizProc : BaseBusinessProcess {
		
		/// <summary>param ctor</summary>
		public ForumScarferBizProc(ActiveBizProc procState)
			: base(procState) {
		}

		
		protected override void setupRuleNames() {
		}



		/// <summary>gets the privilege required to edit/update tasks that aren't handled elsewhere.</summary>
		public override Privileges CurrentEditPrivilege {
			get {
				return Privileges.Delete;
			}
		}


		/// <summary>The action to call for when we're starting the scarf.</summary>
		public void startScarf() {
			IRuleGroup scarfRule = App.appData["forumScarfRule"] as IRuleGroup;
			if (scarfRule == null) {
				scarfRule = App.ruleMgr.executeAsync("scarfForumSet", null, null, ((IBizObjList)App.appData["ForumScarfs"])[0]);
				App.appData["forumScarfRule"] = scarfRule;
			}
		}


		/// <summary>The action to call for when we're killing the scarf.</summary>
		public void killScarf() {
			IRuleGroup scarfRule = App.appData["forumScarfRule"] as IRuleGroup;
			if (scarfRule != null) {
				scarfRule.cancelExecution();
				App.appData["forumScarfRule"] = null;
			}
		}


		/// <summary>updates the interface when the bizProc changes states.</summary>
		override public void updateActionState() {
			base.updateActionState();
		}


		/// <summary>create the typical CRUD actionObjects</summary>
		override protected void setupActions() {
			base.setupActions();
			this.Actions.addAction(new GenericAction("StartScarf", true, new ActionTrigger(startScarf), this));
			this.Actions.addAction(new GenericAction("KillScarf", true, new ActionTrigger(killScarf), this));
		}
	}
}
