/*
 * Renders a button that runs the business-process actions named in its comma-separated Actions
 * list through the page's BizProcCoordinator. Most settings live both in member fields and in a
 * per-widget WidgetOfflineState. The State getter seeds that state from the fields the first time
 * it runs, and putOffline and getOffline keep the two in step. OnLoad registers an ActiveWidget,
 * and the Click handler toggles an optional session flag and triggers the actions. OnPreRender
 * wraps the client script in a modal popup when PopupPage is set, and Render writes a hand-built
 * button element with optional nested layer divs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Swaf.Container;

namespace Swaf.Gui.AspNet2
{
	[ToolboxData("<{0}:ActionButton runat=server></{0}:ActionButton>")]
	[Themeable(true)]
	public class ActionButton: Button, IActionTrigger, IWidget
	{
		private static string  s_actionButtonBaseCssClass = "AcBut";
		protected string m_layerClass, m_extraClassInfo;
		protected string  m_popupWidth = "350px";
		protected string  m_popupHeight = "200px";
		protected string  m_popupTitle = "Action Parameters";
		protected string  m_popupParam = "null";
		protected string m_clientScript=null;
		protected string m_afterClientScript=null;
		protected bool m_hideOnDisabled = true;
		protected string m_bizprocActions = null;
		protected string m_sessionBoolSwitch=null;
		protected string m_popupPage=null;
		protected bool m_createActiveOnLoad = true;
		protected string m_specifiedTriggerParam = null;
		protected BizProcWidgetType m_procType = BizProcWidgetType.button;
		/// <summary>
		/// Set when a parameterless trigger returns false. It then suppresses the popup script in
		/// OnPreRender and the availability update in setupStateFromActions.
		/// </summary>
		protected bool   m_canceledTrigger = false;
		protected bool  m_visible = true;
		protected int  m_numLayers = 0;
		protected bool  m_showText = true;
		/// <summary>
		/// -1 lets getActionForAvailability pick the default action; other values index the
		/// resolved action list.
		/// </summary>
		protected int m_actionIndexForVisibility = -1;
		
		public ActionButton()
		{
			// Both constructors wire Click, so a button built from an ActiveWidget also
			// runs actions when clicked.
			Click += new System.EventHandler(this.ActionButton_Click);
		}
		
		public ActionButton(ActiveWidget widget)
		{
			ID = widget.State.Id;
			Click += new System.EventHandler(this.ActionButton_Click);
		}

		protected override void OnLoad(EventArgs e)
		{
			// Reading State first makes the offline state exist, seeded from the fields, before
			// the ActiveWidget is built with it.
			WidgetOfflineState state= State;
			if (m_createActiveOnLoad)
			{
				ActiveWidget widget = new ActiveWidget(this, BPC, state);
				widget.CreatedFromPage = false;
				BPC.defineActiveWidget(widget);
			}
			base.OnLoad(e);
		}

		public virtual string ClientClick 
		{
			get {return m_clientScript; }
			set {m_clientScript = value;}
		}
		
		public virtual string AfterClientClick 
		{
			get {return m_afterClientScript; }
			set {m_afterClientScript = value;}
		}

		public virtual int ActionIndexForVisibility
		{
			get {return m_actionIndexForVisibility; }
			set {m_actionIndexForVisibility = value;}
		}
		
		
		[System.ComponentModel.Category("Appearance")]
		public int NumLayers
		{
			// Key names equal the field names, so getOffline can fall back to the field of the
			// same name through Cmn.callPropertyGet when the offline state has no entry.
			get {return (int) getOffline("m_numLayers"); }
			set { putOffline("m_numLayers", value); }
		}
		
		[System.ComponentModel.Category("Appearance")]
		public bool ShowText
		{
			get {return (bool) getOffline("m_showText"); }
			set { putOffline("m_showText", value); }
		}
		
		[System.ComponentModel.Category("Appearance")]
		public string LayerClass
		{
			get {return (string) getOffline("m_layerClass"); }
			set { putOffline("m_layerClass", value); }
		}
		
		public string ExtraCssClass
		{
			get {return (string) getOffline("m_extraClassInfo"); }
			set {putOffline("m_extraClassInfo", value); }
		}
		
		public bool InnerVisible
		{
			get {return m_visible; }
			set { m_visible = value; }
		}
		
		public bool HideOnDisabled
		{
			// The setter stores only the field, while the getter reads the offline state, which
			// copies the field only when State first creates it. SessionBoolSwitch and PopupPage
			// follow the same pattern.
			get { return (bool) State.State.get("hideOnDisable"); }
			set { m_hideOnDisabled = value; }
		}
		
		public string Actions
		{
			get 
			{
				string tmp = (string) State.State.get("actions");
				return tmp == null ? m_bizprocActions : tmp; 
			}
			set
			{
				m_bizprocActions = value;
				// Without a coordinator there is no offline state, so only the field is kept.
				if (BPC != null)
					State.State.put("actions", value);
			}
		}
		
		public string SessionBoolSwitch
		{
			get {return (string) State.State.get("boolSwitch"); }
			set { m_sessionBoolSwitch = value; }
		}
		
		public string PopupPage
		{
			get {return (string) State.State.get("popupPage"); }
			set { m_popupPage = value; }
		}
		
		public string PopupWidth
		{
			get { return (string) getOffline("m_popupWidth"); }
			set { putOffline("m_popupWidth", value); }
		}
		
		public string PopupHeight
		{
			get { return (string) getOffline("m_popupHeight"); }
			set { putOffline("m_popupHeight", value); }
		}
		
		public string PopupTitle
		{
			get { return (string) getOffline("m_popupTitle"); }
			set { putOffline("m_popupTitle", value); }
		}
		public string PopupParam
		{
			get { return (string) getOffline("m_popupParam"); }
			set { putOffline("m_popupParam", value); }
		}
		public string TriggerParam
		{
			get { return (string) getOffline("m_specifiedTriggerParam"); }
			set { putOffline("m_specifiedTriggerParam", value); }
		}
		
		private void ActionButton_Click(object sender, System.EventArgs e)
		{
            OnClick();
		}
		
		protected virtual void OnClick()
		{	
			// Flips the named session entry; a missing or non-bool entry becomes true.
			if (SessionBoolSwitch != null)
			{
				System.Collections.IDictionary sessionData = Swaf.Application.currentApp.sessionData;
				if (sessionData[SessionBoolSwitch] is bool)
					sessionData[SessionBoolSwitch] = ! (bool) sessionData[SessionBoolSwitch];
				else
					sessionData[SessionBoolSwitch] = true;
			}
			
			object param = TriggerParam;
			// With a popup, the parameter comes from the AjaxPopupActionState session entry
			// instead of TriggerParam, and the entry is cleared so a later click does not reuse
			// it.
			if (PopupPage != null)
			{
				param = Swaf.Application.currentApp.sessionData["AjaxPopupActionState"];
				Swaf.Application.currentApp.sessionData["AjaxPopupActionState"] = null;
			}


			string[] m_bizprocActions = this.Actions.Split(',');

			foreach (string m_bizprocAction in m_bizprocActions)
			{
				object specificParam = null;
				// The coordinator may return a parameter for this particular action; the shared
				// param is used only when none comes back.
				IAction action = BPC.getBizProcAction(m_bizprocAction, ref specificParam, true);
				if (param != null && specificParam == null)
					specificParam = param;

				if (action != null && action.Enabled)
				{
					// Only parameterless triggers can cancel: a false result stops the remaining
					// actions and sets m_canceledTrigger. Example: Actions A.X,A.Y with no popup
					// and no parameter, where X returns false, means Y never runs. The result of a
					// trigger given a parameter is ignored.
					if (Page == null || (PopupPage == null && specificParam == null))
					{
						m_canceledTrigger = !action.trigger();
						if (m_canceledTrigger)
							return;
					}
					else
						action.trigger(specificParam);
				}
			}
		}

		protected virtual IAction getActionForAvailability()
		{
			List <IAction> acts = BPC.getBizProcActions(this.Actions, false);
			IAction action = null;
			
            int actionIndex = this.ActionIndexForVisibility;

			if (acts != null && acts.Count > 0)
			{
				// A -1 or out-of-range index falls back to the first action, or to the second when
				// the first has Id VerifyUser and another follows.
				if (actionIndex == -1 || actionIndex >= acts.Count)
				{
					action = (IAction)acts[0];
					if (action.Id.CompareTo("VerifyUser")==0 && acts.Count>1 )
					    action = (IAction)acts[1];
				}
				else
					action = acts[actionIndex];
			}
			return action;
		}
		
		
		/// <summary>
		/// Placeholders: {0} popup page, {1} width, {2} height, {3} title sent as the T query
		/// value, {4} the existing client script, {5} the dialog argument. Doubled braces emit
		/// literal braces. The script returns false unless the dialog returns true, which skips the
		/// postback call that Render appends after it.
		/// </summary>
		protected static string s_popupScript = "if(window.showModalDialog(\"{0}?T={3}\",{5},\"dialogWidth:{1}; dialogHeight:{2}; center:yes; resizable: yes; help: no \")==true){{{4}}}else return false;";

		
		override protected void OnPreRender(EventArgs e)
		{
			if (! m_canceledTrigger)
			{
				string clientScript = ClientClick;
				if (PopupPage != null)
				{
                    // Uses the offline-backed properties, so values restored only into offline
                    // state are used here.
                    clientScript = string.Format(s_popupScript, PopupPage, PopupWidth , PopupHeight , PopupTitle , clientScript, PopupParam);
				    ClientClick = clientScript;
				}
			}

			base.OnPreRender(e);
		}


        protected override void Render(HtmlTextWriter writer)
        {
            string txt = ShowText ? Text : "";
            // Example: NumLayers 3 and LayerClass L give <div class='L'><div class='La'><div
            // class='Lb'><div class='L-w'></div>text</div></div></div>. Three closings match the
            // three open wrappers because the -w div closes itself.
            if (NumLayers > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.AppendFormat("<div class='{0}'>", LayerClass);
                char c = 'a';
                for (int i = 0; i<NumLayers-1; i++)
                    sb.AppendFormat("<div class='{0}{1}'>", LayerClass, (char)(c+i));
                sb.AppendFormat("<div class='{0}-w'></div>", LayerClass);

                sb.Append(txt);
                for (int i = 0; i<NumLayers; i++)
                    sb.Append ("</div>");
                
                txt = sb.ToString();
            }

            System.Text.StringBuilder cssSB = new System.Text.StringBuilder();
            // CssClass big gives AcBut big, null gives AcBut, and a value already containing AcBut
            // is kept as is. ExtraCssClass is appended after a space.
            if (CssClass == null)
                cssSB.Append(s_actionButtonBaseCssClass);
            else if (!CssClass.Contains(s_actionButtonBaseCssClass))
                cssSB.Append(s_actionButtonBaseCssClass).Append(" ").Append(CssClass).ToString();
            else
                cssSB.Append(CssClass);
            if (ExtraCssClass != null)
                cssSB.Append(" ").Append(ExtraCssClass);

            if (InnerVisible)
            {
                String cs = ClientClick;
                // Double quotes are escaped because the onclick attribute is delimited by double
                // quotes.
                if (!Cmn.IsEmpty(cs))
                    cs = cs.Replace("\"", "&quot;") + this.Page.ClientScript.GetPostBackEventReference(this, "");
                else
                    cs = this.Page.ClientScript.GetPostBackEventReference(this, "");
                writer.Write("<button id='{0}' class='{1}' type='button' onclick=\"{2}\"{4}>{3}</button>",
                             ClientID,
                             cssSB, cs, txt, IsEnabled ? "" : " disabled='disabled'");
            }
        }

		
		/// <summary>
		/// Disabled only disables and leaves visibility as it was. None, or no action at all, hides
		/// the button; any other availability enables and shows it.
		/// </summary>
		public void setupStateFromActions()
		{
			if (BPC != null && ! m_canceledTrigger)
			{
				IAction action = getActionForAvailability();
					
				ActionAvailability availability = ActionAvailability.none;
				if (action != null)
					availability = action.Availability;
					
				if(availability==ActionAvailability.disabled)
					this.Enabled=false;
				else if (availability==ActionAvailability.none)
					this.InnerVisible=false;
				else{
					this.Enabled=true;this.InnerVisible=true;}
					
			}
		}
		
		protected Swaf.Gui.WidgetOfflineState State
		{
			get
			{
				// The new state is registered with the coordinator before it is filled, because
				// the Actions getter and setupParentBizProcs read State again while filling.
				Swaf.Gui.WidgetOfflineState state = BPC.getWidgetOfflineState(WidgetId); 
				if (null == state)
				{
					BPC.addWidgetOfflineState(state = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName));
					state.BizProcWidgetType = BizProcWidgetType;
					if (state.State.get("boolSwitch") == null)
					{
						state.State.put("boolSwitch", m_sessionBoolSwitch);
						state.State.put("hideOnDisable", m_hideOnDisabled);
						if (null != m_popupPage)
							state.State.put("popupPage", m_popupPage);
						state.State.put("m_popupWidth", m_popupWidth);
						state.State.put("m_popupHeight", m_popupHeight);
						state.State.put("m_popupTitle", m_popupTitle);
						state.State.put("m_popupParam", m_popupParam);
						state.State.put("m_numLayers", m_numLayers);
						state.State.put("m_showText", m_showText);
						state.State.put("actions", Actions);
						if (null != m_specifiedTriggerParam)
							state.State.put("m_specifiedTriggerParam", m_specifiedTriggerParam);
					}
					setupParentBizProcs();
				}
				
				return state;
			}
		}
		
		protected void setupParentBizProcs()
		{
			// Each entry must be proc.action with exactly one dot, and the part before the dot
			// becomes a parent biz proc id. Example: Orders.Save,Users.Load yields Orders and
			// Users, while Save alone throws.
			if (null != m_bizprocActions)
			{
				State.ParentBizProcIds.Clear();
				string [] actions = m_bizprocActions.Split(',');
				foreach (string action in actions)
				{
					string [] parts = action.Split('.');
					if (parts.Length == 2)
						State.ParentBizProcIds.Add(parts[0]);
					else
						throw new BaseException(string.Format("Invalid ActionButton.Actions property format: {0}", m_bizprocActions));
				}
			}
		}

		
		public BizProcCoordinator BPC
		{
			get { return Page is IPage ? ((IPage)Page).BPC : null;  }
		}
		
		public string WidgetId
		{ get { return ClientID; } }
			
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
		/// Writes to the offline state when a coordinator exists, and always to the member whose
		/// name equals the key.
		/// </summary>
		protected void putOffline(string keyName, object val)
		{
			if (null != BPC)
				State.State.put(keyName, val);
			Cmn.callPropertySet(this, keyName, val);
		}
		
		protected object getOffline(string keyName)
		{
			// The offline state wins. A null there, or no coordinator, falls back to the member of
			// the same name.
			object val = null == BPC ? null : State.State.get(keyName);
			if (val == null)
				val = Cmn.callPropertyGet(this, keyName);
			return val;
		}
	}
}
