/*
 * A check box that triggers named business-process actions when toggled and takes its checked,
 * enabled and visible state from those actions. Its settings live in a per-widget offline state
 * held by the page's BizProcCoordinator (BPC). That state is looked up by ClientID and created on
 * first access, with plain fields used as seed values. Toggling calls OnClick, which triggers each
 * listed action. Render reads the chosen action's current parameter option to set Checked, and
 * setupStateFromActions maps that action's availability onto Enabled and InnerVisible. State needs
 * a page implementing IPage so that BPC is not null; the offline property helpers check for this
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.BizObj;


namespace Swaf.Gui.AspNet2
{
	[ToolboxData("<{0}:ActionCheckBox runat=server></{0}:ActionButton>"),
	 Themeable(true)]
	public class ActionCheckBox : CheckBox, IActionTrigger, IWidget
	{
		private static string s_actionButtonBaseCssClass = "AcCheckBox";

        protected string m_layerClass;
        protected string m_extraClassInfo;

        protected string m_clientScript = null;
        protected string m_afterClientScript = null;
        protected bool m_hideOnDisabled = true;
		protected string m_bizprocActions = null;
        protected bool m_createActiveOnLoad = true;
        protected BizProcWidgetType m_procType = BizProcWidgetType.button;
        protected bool m_canceledTrigger = false;
		protected bool m_visible = true;
		protected int m_numLayers = 0;
        protected bool m_showText = true;
        protected int m_actionIndexForVisibility = -1;

        public ActionCheckBox()
        {
            // Each constructor wires CheckedChanged, so toggling the box triggers its actions.
            CheckedChanged += new EventHandler(ActionCheckBox_Checked);
        }

        /// <summary>
        /// Uses the saved state's Id as the control ID; WidgetId, the key for the offline state, is
        /// the ClientID built from it.
        /// </summary>
        public ActionCheckBox(ActiveWidget widget)
		{
			ID = widget.State.Id;
			CheckedChanged += new EventHandler(ActionCheckBox_Checked);
		}
		
		protected override void OnLoad(EventArgs e)
		{
			// State is read first so the offline state exists, created and seeded on first access,
			// before an ActiveWidget is built from it.
			WidgetOfflineState state = State;

			// anytime we are loaded on page load alone, we are 
			//	independent of our biz proc.  We only depend on our biz proc
			//	if we are already associated with one because we were loaded
			//	when a biz proc was loaded
			if (m_createActiveOnLoad)
			{
				ActiveWidget s = new ActiveWidget(this, BPC, state);
				s.CreatedFromPage = false;
				BPC.defineActiveWidget(s);
			}
			
			base.OnLoad(e);
		}

        /// <summary>
        /// Client-side script that executes when the user clicks the ActionCheckBox. 
        /// </summary>
        public virtual string ClientClick
        {
            get { return m_clientScript; }
            set { m_clientScript = value; }
        }

        /// <summary>
        /// Client-side script that executes when the user clicks the ActionCheckBox AFTER the client click has executed.
        /// </summary>
        public virtual string AfterClientClick
        {
            get { return m_afterClientScript; }
            set { m_afterClientScript = value; }
        }


        /// <summary>
        /// Index into the comma-separated Actions list of the action that drives checked state and
        /// availability; -1, or any index past the end, falls back to the first action (see
        /// getActionForAvailability).
        /// </summary>
        public virtual int ActionIndexForVisibility
        {
            get { return m_actionIndexForVisibility; }
            set { m_actionIndexForVisibility = value; }
        }

		[Category("Appearance")]
		public int NumLayers
		{

			// The offline properties below pass the field's own name as the key, so the same name
			// is used both in the offline state and by the Cmn property helpers.
			get { return (int)getOffline("m_numLayers"); }
			set { putOffline("m_numLayers",value); }
		}

        [Category("Appearance")]
        public bool ShowText
        {
            get { return (bool)getOffline("m_showText"); }
            set { putOffline("m_showText", value); }
        }

        [Category("Appearance")]
        public string LayerClass
        {
            get { return (string)getOffline("m_layerClass"); }
            set { putOffline("m_layerClass", value); }
        }

        public string ExtraCssClass
        {
            get { return (string)getOffline("m_extraClassInfo"); }
            set { putOffline("m_extraClassInfo", value); }
        }

        public bool InnerVisible
        {
            get { return m_visible; }
            set { m_visible = value; }
        }

        public bool HideOnDisabled
        {
            // The getter reads the offline state, while the setter changes only the field, which
            // is copied into the state only when the state is first created.
            get { return (bool) State.State.get("hideOnDisable"); }
            set { m_hideOnDisabled = value; }
        }

		public string Actions
		{
			get
			{
				// A value stored in the offline state takes precedence, and the field is used
				// until the state holds an actions entry. Entries are comma-separated
				// "BizProc.Action" pairs, the format setupParentBizProcs enforces.
				string actions = (string) State.State.get("actions");
				return (actions == null ? m_bizprocActions : actions);
			}
			set
			{
				m_bizprocActions = value;
				if (BPC != null)
					State.State.put("actions", value);
			}
		}
		
        private void ActionCheckBox_Checked(object sender, EventArgs e)
        {
            OnClick(Checked);
        }

		/// <summary>
		/// Triggers every action in Actions, in listed order, each with the same new checked value;
		/// every entry produced by splitting on commas is looked up through the coordinator.
		/// </summary>
		protected virtual void OnClick(bool isChecked)
		{
            foreach(string aName in Actions.Split(','))
            {
                object val = isChecked;
                IAction a = BPC.getBizProcAction(aName, ref val, true);
                a.trigger(isChecked);
            }
		}
		
        /// <summary>
        /// Picks the one action that stands for this check box. With three actions, idx 1 gives the
        /// second; idx -1 or 5 gives the first, unless its Id is exactly "VerifyUser" and a second
        /// exists, in which case the second is used. Returns null when the list is null or empty.
        /// </summary>
        protected virtual IAction getActionForAvailability()
        {
            List<IAction> actions = BPC.getBizProcActions(Actions, false);
            IAction action = null;
            int idx = ActionIndexForVisibility;
            
            if (actions != null && actions.Count > 0)
            {
                if (idx == -1 || idx >= actions.Count)
                {
                    action = actions[0]; // get first one

                    // if this is a verifyUser action, then try to get the next
                    //  one for available actions since VerifyUser has custom availability
                    //  rules that generally make it hard for such an action to make a UI disappear
                    if (action.Id.CompareTo("VerifyUser") == 0 && actions.Count > 1)
                        action = actions[1];
                }
                else
                    action = actions[idx];
            }

            return action;
        }

		protected override void Render(HtmlTextWriter writer)
        {
			// When InnerVisible is false nothing is written at all, not even a hidden element.
			if (InnerVisible)
			{             
                IAction action = getActionForAvailability();
                // Checked is reset from the action on every render, so the server-side action, not
                // the posted value, decides what the box shows.
                Checked = Cmn.IsTrue(action.CurrentParameterOption);

                if (!Cmn.IsEmpty(ClientClick))
                    this.Attributes.Add("onclick", ClientClick);

                base.Render(writer);
            }
        }
        
		/// <summary>
		/// Disabled availability only clears Enabled and leaves visibility as it was. None, which
		/// also covers having no action, hides the box. Any other value enables and shows it. Does
		/// nothing without a coordinator or when m_canceledTrigger is set.
		/// </summary>
		public void setupStateFromActions()
		{
			if (BPC != null && !m_canceledTrigger)
			{
                IAction action = getActionForAvailability();

                ActionAvailability av = ActionAvailability.none;
                if (action != null)
                    av = action.Availability;

                if (av == ActionAvailability.disabled)
                    Enabled = false;
                else if (av == ActionAvailability.none)
                    InnerVisible = false;
                else
                {
                    Enabled = true;
                    InnerVisible = true;
                }
			}
		}


		/// <summary>
		/// A new state is registered with the coordinator before seeding and before
		/// setupParentBizProcs, both of which read State again. Seeding runs only when the state
		/// has no boolSwitch entry.
		/// </summary>
		protected WidgetOfflineState State
		{
			get
			{
				WidgetOfflineState state = BPC.getWidgetOfflineState(WidgetId);

				if (state == null)
				{
					state = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName);
					BPC.addWidgetOfflineState(state);
					state.BizProcWidgetType = BizProcWidgetType;

					if (state.State.get("boolSwitch") == null)
					{
						state.State.put("hideOnDisable", m_hideOnDisabled);
                        state.State.put("m_numLayers", m_numLayers);
                        state.State.put("m_showText", m_showText);
                        state.State.put("actions", Actions);
					}

					setupParentBizProcs();
				}

				return state;
			}
		}

		/// <summary>
		/// Keeps the part before the dot of each comma entry: "Orders.save,Users.load" yields
		/// Orders and Users. An entry with no dot, or with more than one, throws BaseException. A
		/// biz proc named by several entries is added once per entry.
		/// </summary>
		protected void setupParentBizProcs()
		{
			if (m_bizprocActions != null)
			{
				State.ParentBizProcIds.Clear();

				foreach(string s in m_bizprocActions.Split(','))
                {
					string[] parts = s.Split('.');

					if (parts.Length == 2)
						State.ParentBizProcIds.Add(parts[0]);
					else
						throw new BaseException(
							String.Format("Invalid ActionCheckBox.Actions property format: {0}",
							m_bizprocActions));
				}
			}    
		}

		public BizProcCoordinator BPC
		{
			// Null unless the hosting page implements IPage.
			get { return ((Page is IPage) ? ((IPage) Page).BPC : null) ; }
		}
	
		public string WidgetId
		{
			get { return this.ClientID; }
		}

		public string ParentBizProcIds
		{
			get { return Actions; }
			set { Actions = value; }
		}

		public BizProcWidgetType BizProcWidgetType
		{
			get { return m_procType; }
			set { m_procType = value; }
		}

        /// <summary>
        /// Stores the value in the offline state when a coordinator exists, and always also passes
        /// it to Cmn.callPropertySet under the same key.
        /// </summary>
        protected void putOffline(string keyName, object val)
        {
            if (BPC != null)
                State.State.put(keyName, val);

            Cmn.callPropertySet(this, keyName, val);
        }


        /// <summary>
        /// Falls back to Cmn.callPropertyGet with the same key when there is no coordinator or the
        /// state holds null for the key.
        /// </summary>
        protected object getOffline(string keyName)
        {
            object ret = (BPC == null) ? null : State.State.get(keyName);
            if (ret == null)
                ret = Cmn.callPropertyGet(this, keyName);

            return ret;
        }
    }



}
