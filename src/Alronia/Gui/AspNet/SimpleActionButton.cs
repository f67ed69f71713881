/*
 * Button that triggers an assigned action on click and mirrors that action's enabled state, hiding
 * itself when disabled if HideOnDisabled is set.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Alronia.Gui.AspNet {
	[ToolboxData("<{0}:SimpleActionButton runat=server></{0}:SimpleActionButton>")]
	public class SimpleActionButton : Button {
		protected Swaf.Gui.IAction m_action = null;

		protected bool m_hideOnDisabled = true;
		/// <summary>
		/// HideOnDisabled determines whether to hide the button if it is disabled.
		/// The default is true
		/// </summary>
		public bool HideOnDisabled {
			get { return m_hideOnDisabled; }
			set { m_hideOnDisabled = value; }
		}

		public SimpleActionButton() {
			this.Click += new EventHandler(ActionButton_Click);
		}

		void ActionButton_Click(object sender, EventArgs e) {
			if (m_action != null)
				m_action.trigger();
		}

		public Swaf.Gui.IAction Action {
			get { return m_action; }
			// Copies the action's current state at once and subscribes to its changes; disabled
			// with HideOnDisabled true gives Visible false.
			set {
				m_action = value;
				m_action.ActionChanged += new Swaf.Gui.ActionChanged(m_action_ActionChanged);
				this.Enabled = m_action.Enabled;
				if (!Enabled)
					Visible = !m_hideOnDisabled;
				else
					Visible = true;
			}
		}

		/// <summary>
		/// Reapplies the same enable and visibility rule on every change notification, whatever the
		/// change type.
		/// </summary>
		void m_action_ActionChanged(object sender, Swaf.Gui.ActionChangeType type) {
			this.Enabled = m_action.Enabled;
			if (!Enabled)
				Visible = !m_hideOnDisabled;
			else
				Visible = true;
		}
	}
}
