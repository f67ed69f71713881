/*
 * Popup process that edits one action's parameter. showData reads the popup state from session
 * data under this process's state id and passes its source action to each action-parameter
 * display. SaveActionParam copies each display's parameter back into that state and raises
 * SaveCompleted, so showData must run first to set m_state.
 */
using System.Web.UI;

using Swaf;
using Articles;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BGuid;

namespace Alronia.Gui
{
	public class ActionParamConfigurationBizProc : BaseBusinessProcess
	{
		public ActionParamConfigurationBizProc(ActiveBizProc procState) : base(procState)
		{
		}

		public event BizProcEvent SaveCompleted;
		protected PopupActionState m_state;
		public override void showData(ForceLevel level)
		{
			m_state = App.sessionData[State.Id] as PopupActionState;
			IAction act = m_state == null ? null : m_state.SourceAction;
			foreach( IBizObjDisplay display in m_procState.getDetailsDisplays() )
			{
				if( display is IActionParamDisplay )
				{
					((IActionParamDisplay) display).setupForAction(act);
				}
			}
		}

		protected void saveActionParam()
		{
			foreach( IBizObjDisplay display in m_procState.getDetailsDisplays() )
			{
				// With no popup state nothing is written, but SaveCompleted still fires.
				if( m_state != null && display is IActionParamDisplay )
				{
					m_state.ActionParameter = ((IActionParamDisplay) display).getActionParam();
				}
			}

			if( SaveCompleted != null ) SaveCompleted(this);
		}

		public override Privileges CurrentEditPrivilege
		{
			get
			{
				// Fixed value, not looked up from the current principal.
				return Privileges.Delete;
			}
		}
		protected override void setupRuleNames()
		{
		}

		protected override void setupActions()
		{
			m_actions.addAction(new GenericAction("SaveActionParam", true, new ActionTrigger(this.saveActionParam), this));
		}

	}
}
