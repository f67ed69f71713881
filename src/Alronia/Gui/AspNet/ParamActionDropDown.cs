using System;
using Swaf.Gui;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Gui.AspNet2;
using Swaf;

namespace Alronia.Gui.AspNet
{
    /// <summary>
    /// A drop down that triggers an action, passing the top selected value, that allows action execution.
    /// </summary>
    public class ParamActionDropDown : Swaf.Gui.AspNet2.UserControl, IActionTrigger, IWidget
    {
        /// <summary>
        /// Constructor that sets up renderers.
        /// </summary>
        public ParamActionDropDown()
            : base()
        {
        }

        /// <summary>
        /// ClientId changing constructor.
        /// </summary>
        public ParamActionDropDown(ActiveWidget widget)
        {
            this.ID = State.Id;
        }


        /// <summary>
        /// whether to hide the control when the action is disabled, or just to Show it normally.
        /// </summary>
        protected bool m_hideOnDisabled = true;
        /// <summary>
        /// whether to hide the control when the action is disabled, or just to Show it normally.
        /// </summary>
        public bool HideOnDisabled
        {
            set { m_hideOnDisabled = value; }
            get { return m_hideOnDisabled; }
        }

        /// <summary>
        /// The actions set on the control, used when the state holds none.
        /// </summary>
        protected string m_bizprocActions = null;

        /// <summary>
        /// The actions should be set from actionsets and stored in the state, until changed.
        /// </summary>
        public string Actions
        {
            set
            {
                m_bizprocActions = value;
            }
            get
            {
                // A value stored in the control state takes priority over the one set on the
                // control.
                return (string)State.State["actions"] ?? m_bizprocActions;
            }
        }

        /// <summary>
        /// Client click to call on select.
        /// </summary>
        protected string m_clientScript = "";
        /// <summary>
        /// Client click to call on select.
        /// </summary>
        public string ClientClick
        {
            set { m_clientScript = value; }
            get { return m_clientScript; }
        }

        private void ActionChanged(object sender, ActionChangeType type)
        {
            setupParams();
        }

        protected System.Web.UI.WebControls.DropDownList m_paramList = null;
        protected System.Web.UI.WebControls.Label m_label = null;

        /// <summary>
        /// Whether to setup the list Param following the list selected Index Changed event
        /// or before...
        /// </summary>
        protected bool m_setupAfterEvent = false;

        /// <summary>
        /// A field for the Text Field of the DropDown Data
        /// </summary>
        protected string m_dataTextField = null;
        /// <summary>
        /// A field for the Text Field of the DropDown Data
        /// </summary>
        public string DataTextField
        {
            get { return m_dataTextField; }
            set { m_dataTextField = value; }
        }

        /// <summary>
        /// A field for the Value Field of the DropDown Data
        /// </summary>
        protected string m_dataValueField = null;
        /// <summary>
        /// A field for the Value Field of the DropDown Data
        /// </summary>
        public string DataValueField
        {
            get { return m_dataValueField; }
            set { m_dataValueField = value; }
        }

        protected void setupParams()
        {
            setupControls();
            if (m_paramList == null)
                return;
            // assume 1 action for now...
            m_paramList.Items.Clear();
            // Only the first action supplies the options; any further actions are ignored here.
            var actions = BPC.getBizProcActions(Actions, true);
            if (actions != null && actions.Count > 0)
            {
                IAction action = actions[0];
                // A selection saved by an earlier change event takes priority over the action's
                // own current option.
                object curParam = State.State["curParam"] ?? action.CurrentParameterOption;
                foreach (object param in action.ValidParameterOptions)
                {
                    // With no DataTextField the option object itself becomes the text; with no
                    // DataValueField the value repeats the text.
                    object textFromVal = DataTextField != null ? getValue(param, DataTextField) : param;
                    //now the value, but if not found just use the text again.
                    object valFromVal = DataValueField != null ? getValue(param, DataValueField) : textFromVal;
                    string text = textFromVal != null ? textFromVal.ToString() : "";
                    // A null value falls back to the text, so every list item has a non-null
                    // value.
                    string val = valFromVal != null ? valFromVal.ToString() : text;
                    System.Web.UI.WebControls.ListItem li = new System.Web.UI.WebControls.ListItem(text, val);
                    // A saved selection is a value string, so it is matched against the item value.
                    if( param == curParam || (curParam is string && val == (string)curParam) )
                       li.Selected = true; 
                    m_paramList.Items.Add(li);
                }
                // Visibility is only refreshed when at least one action exists.
                setupStateFromActions();
            }
        }


        public void setupStateFromActions()
        {
            var actions = BPC.getBizProcActions(Actions, false);
            if (actions != null && actions.Count > 0)
            {
                IAction action = actions[0];
                if (!action.Enabled)
                    this.Visible = !m_hideOnDisabled;
                else
                    this.Visible = true;
            }

        }


        protected object getValue(object item, string fieldName)
        {
            // Business objects are read by field name; any other object is read through a property
            // of that name.
            INameAddressSupport nas = item as INameAddressSupport;
            if (nas != null)
                return nas.get(fieldName);
            else
                return Cmn.callPropertyGet(item, fieldName);
        }

        protected void setupControls()
        {
            var actions = BPC.getBizProcActions(Actions, false);
            // The controls are created only once, the first time an action exists; later calls
            // reuse them.
            if (actions != null && actions.Count > 0 && m_paramList == null)
            {
                IAction action = actions[0];
                createControls();
                // The created controls must include a DropDownList with id "validParams" and a
                // Label with id "title", or the next lines fail.
                m_paramList = this.FindControl("validParams") as System.Web.UI.WebControls.DropDownList;
                m_paramList.SelectedIndexChanged += new EventHandler(paramList_SelectedIndexChanged);
                m_label = this.FindControl("title") as System.Web.UI.WebControls.Label;
                if (action != null)
                    m_label.Text = action.ShortName;
            }
        }

        private void paramList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The choice is kept in state so that the next setupParams call selects it again.
            State.State["curParam"] = m_paramList.SelectedValue;
            var actions = BPC.getBizProcActions(Actions, true);
            foreach (IAction action in actions)
            {
                // Unlike the option list, every enabled action is triggered with the chosen value,
                // not only the first one.
                if (action.Enabled)
                    action.trigger(m_paramList.SelectedValue);
            }
            // When false, the list is not rebuilt after the change, so it keeps the options built
            // in OnLoad.
            if (m_setupAfterEvent)
                setupParams();
        }

        protected override void OnLoad(EventArgs e)
        {
            // setupParams runs on every load, so the list is rebuilt before postback events fire.
            base.OnLoad(e);

            // setup the parameters.
            setupParams();

            // m_paramList is null when there are no actions, so this line is then skipped; ClientClick
            // defaults to "" and so is never null unless set that way.
            if (ClientClick != null && m_paramList != null)
                m_paramList.Attributes.Add("onChange", string.Format("javascript:{0}", ClientClick));
        }


        #region IWidget Members

        public string WidgetId { get { return this.ClientID; } }
        public string ParentBizProcIds { get { return Actions; } set { Actions = value; } }

        protected BizProcWidgetType m_procType = BizProcWidgetType.button;
        public BizProcWidgetType BizProcWidgetType { get { return m_procType; } set { m_procType = value; } }

        /// <summary>
        /// Null when the page is not an IPage, and every member that uses BPC then fails.
        /// </summary>
        public BizProcCoordinator BPC { get { return this.Page is IPage ? ((IPage)this.Page).BPC : null; } }
        #endregion
    }
}
