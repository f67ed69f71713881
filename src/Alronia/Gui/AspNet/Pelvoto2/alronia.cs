/*
 * Binds Pelvoto client controls to business processes held by a page's BizProcCoordinator. Combo
 * keeps its settings in a per-widget offline state keyed by its client id. OnLoad registers the
 * widget and builds the data URL, and OnPreRender saves the columns and wires client scripts that
 * send selections to the first parent process. During AJAX calls, setState decides whether the
 * combo needs a refresh, getState reports that back, and processAjaxEvent sends selections to the
 * process. ActionButton turns a click into a triggerEvent call for its first process action, and
 * getState returns that action's enabled, visible and label values.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.Container;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Gui.AspNet2;
using Pelvoto;
using Swaf.Security;
using System.Web.UI;
using System.Xml;

namespace Alronia.Gui.AspNet.Pelvoto2
{   
    /// <summary>
    /// Pelvoto combo bound to the parent business process named first in ParentBizProcIds.
    /// Selections go to that process, refresh flags go back to the browser through getState, and in
    /// Remote mode list rows come from DataSourceBizRule or from the process's source objects.
    /// </summary>
    public class Combo : Pelvoto.Combo, IBizObjListDisplay2, IPelvotoClientControl
	{
		/// <summary>
		/// When true, OnLoad registers a fresh ActiveWidget and seeds the default settings. When
		/// false, the columns are restored from the "columns" entry that OnPreRender stored in
		/// offline state.
		/// </summary>
		protected bool m_createOnLoad = true;
		protected string m_parentBizProcIds;
		protected string m_dataSourceBizRule;
		protected string m_dataDetailBizRule;
		protected object m_dataSourceBizRuleParam;
	
		protected Privileges m_editPriv = Privileges.ReadOnly | Privileges.Edit;
		protected int m_maxElements = -1;
		protected ComboSelectAction m_selectAction = ComboSelectAction.TriggerBizProcSelect;
		protected bool m_eventNeedsRefresh = false;
		protected bool m_mySelectEvent = false;
		protected bool m_drivenByBizProc = true;
		protected object m_selectedKeyValue = null;
		protected static string s_ajaxUrl = "/PelvotoLiveStreamHandler.aspx?pi={0}&bpi={1}";

        public Combo() {
		}

        public Combo(ActiveWidget widget) : base() {
			this.ID = widget.State.Id;
        }

		public ComboSelectAction SelectAction
		{
			get{return m_selectAction;}
			set{m_selectAction = value;}
		}

		public bool DrivenByBizProc
		{
			// getOffline reads the offline-state entry first and falls back to reading the member
			// of the same name through Cmn.callPropertyGet; OnLoad seeds this entry.
			get {return (bool)getOffline("m_drivenByBizProc");}
			set {putOffline("m_drivenByBizProc", value);}
		}

		/// <summary>
		/// Reached from processAjaxEvent for a "bizObjSelected" event. It passes the selected key
		/// to the first parent process and names this combo as the source of the selection.
		/// </summary>
		protected virtual void processBizObjSelected(string bizObjId)
		{
			ActiveBizProc activeBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			activeBizProc.BizProc.selectBizObj(bizObjId, this);
		}

		/// <summary>
		/// {0} is the client id. {1} sits directly before "BizProc", so a process state id of "ord"
		/// yields "ordBizProc.addClientControl(cctl);". The two trigger scripts below use the same
		/// prefixing.
		/// </summary>
		protected static string s_innerRegisterScript =
@"var cctl = new ClientControl(pelvoto.getComponent('{0}'), setComboState, getComboState);cctl.id = '{0}';" + 
"{1}" + 
"BizProc.addClientControl(cctl);";

		/// <summary>
		/// Sends the first selected row value as a "bizObjSelected" event, which processAjaxEvent
		/// passes on to processBizObjSelected.
		/// </summary>
		protected static string s_triggerScript =
@"var combo = pelvoto.getComponent('{0}');" +
"{1}" + 
"BizProc.triggerEvent('{0}', 'bizObjSelected', combo.GetSelectedRowValues()[0]);";

		/// <summary>
		/// Sends a "bizObjRefresh" event, which processAjaxEvent answers by calling
		/// updateBizObj(true) on the first parent process.
		/// </summary>
		protected static string s_refreshTriggerScript =
@"var combo = pelvoto.getComponent('{0}');" +
"{1}" + 
"BizProc.triggerEvent('{0}', 'bizObjRefresh', combo.GetSelectedRowValues()[0]);";

		protected override void OnLoad(EventArgs e) 
		{
			base.OnLoad(e);

			//setup the state
			if(m_createOnLoad)
			{
				// This check must run before State is read, because the State getter creates and
				// registers a missing offline state, which would make the test always succeed.
				bool createdFromPage = BPC.getWidgetOfflineState(WidgetId) != null;
				WidgetOfflineState state = State;
				ActiveWidget aw = new ActiveWidget(this, BPC, state);
				aw.CreatedFromPage = !createdFromPage;
				BPC.defineActiveWidget(aw);
				// Defaults are written only when absent, so values carried from an earlier request
				// are not overwritten by the markup's initial settings.
				if(state.State.get("m_selectAction") == null)
				{
					state.State.put("m_selectAction", m_selectAction);
				}
				if(state.State.get("m_drivenByBizProc") == null)
				{
					state.State.put("m_drivenByBizProc", m_drivenByBizProc);
				}
			}
			else
			{
				m_columns = State.State["columns"] as ColumnsEntity;
			}
			
			// Register the client event script for the control.
			string afterInitBinding = string.Format(
				"");
			Page.ClientScript.RegisterClientScriptBlock(typeof(Combo), "PerCombo", afterInitBinding, true);
			
			string ajaxUrl;
			ActiveBizProc bizProc = null;
			if(State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
			{		
				bizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			}
			// Example: page id 7, process state id "p1" and rule "GetItems" give
			// "/PelvotoLiveStreamHandler.aspx?pi=7&bpi=p1&br=GetItems", with ApplyAppPathModifier
			// applied to the base part before the extra parameters are added.
			ajaxUrl = string.Format("/PelvotoLiveStreamHandler.aspx?pi={0}", BPC.PageState.PageId);
			ajaxUrl = Page.Response.ApplyAppPathModifier(ajaxUrl);
			if(bizProc != null)
			{
				ajaxUrl += "&bpi=" + bizProc.OfflineState.Id;
			}
			if(DataSourceBizRule != null)
			{
				ajaxUrl += "&br=" + DataSourceBizRule;
			}
			base.GetDataUrl = ajaxUrl;

			Select += new EventHandler(Combo_Select);
		}

		protected override void OnPreRender(EventArgs ea)
		{
			base.OnPreRender(ea);

			// Stored so that a later request with CreateOnLoad set to false can restore the
			// columns in OnLoad.
			State.State["columns"] = Columns;
			
			ActiveBizProc at = null;
			if(State.ParentBizProcIds.Count > 0)
			{
				at = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				if(at != null)
				{
					// The registration script is prepended, so the client control is added to the
					// process before any Load script the page already had runs.
					ClientEvents.Load = string.Format(s_innerRegisterScript, ClientID, at.OfflineState.Id) + ClientEvents.Load;
					// Other SelectAction values attach no client select script.
					if(m_selectAction == ComboSelectAction.TriggerBizProcSelect)
					{
						ClientEvents.Select += string.Format(s_triggerScript, ClientID, at.OfflineState.Id);
					}
					else if(m_selectAction == ComboSelectAction.RefreshOnly)
					{
						ClientEvents.Select += string.Format(s_refreshTriggerScript, ClientID, at.OfflineState.Id);
					}
				}
			}
			// Fallback binding: in Remote mode, with no data source, no source rule and a resolved
			// parent process, the process's SourceBizObjs become the list rows.
			if(Mode == ComboMode.Remote && Data.provider().getDataSource() == null
				&& Cmn.IsEmpty(DataSourceBizRule) && !Cmn.IsEmpty( ParentBizProcIds ) && at != null )
			{
				Data.provider().setDataSource(at.BizProc.SourceBizObjs);
			}
		}

		/// <summary>
		/// Handles the server-side Select event by passing the first selected value to the first
		/// parent process.
		/// </summary>
		void Combo_Select(object sender, EventArgs e)
		{
			if(State.ParentBizProcIds.Count > 0)
			{
				ActiveBizProc at = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				at.BizProc.selectBizObj(SelectedValues[0], this);
			}
		}

		/// <summary>
		/// In Remote mode with a source rule, every read installs a new PrisatorXmlDataHandler
		/// through the base setter before the base value is returned. Other modes return the base
		/// handler unchanged.
		/// </summary>
		public override XmlDataHandler Data
		{
			get
			{
				bool isFilterService = (Mode == ComboMode.FilterService ? true : false);
				if (Mode == ComboMode.Remote && DataSourceBizRule != null)
                    Data = new PrisatorXmlDataHandler(this.Page, DataSourceBizRule, DataSourceBizRuleParam, isFilterService);
				return base.Data;
			}
		}

		/// <summary>
		/// Null when the page is not an IPage. State, putOffline and getOffline all check for this
		/// case.
		/// </summary>
		protected BizProcCoordinator BPC
		{
			get{return (Page is IPage ? (Page as IPage).BPC : null);}
		}
		protected WidgetOfflineState State
		{
			get
			{
				// The offline state is keyed by WidgetId, which is the ClientID. The first access
				// creates and registers it, seeded with the parent process ids and the widget
				// type. It is null when there is no coordinator.
				WidgetOfflineState state = (BPC == null ? null : BPC.getWidgetOfflineState(WidgetId));
				if(state == null && BPC != null)
				{
					BPC.addWidgetOfflineState(state = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName));
					state.setParentBizProcIds(m_parentBizProcIds);
					state.BizProcWidgetType = BizProcWidgetType;
				}
				return state;
			}
		}

		public string DataDetailBizRule
		{
			get { return m_dataDetailBizRule; }
			set { m_dataDetailBizRule = value; }
		}
		public string DataSourceBizRule
		{
			get{return m_dataSourceBizRule;}
			set{m_dataSourceBizRule = value;}
		}
		public string DataSourceBizRuleParam
		{
			// The value is stored as an object but read back as a string, so a value that is not a
			// string reads as null.
			get{return m_dataSourceBizRuleParam as string;}
			set{m_dataSourceBizRuleParam = value;}
		}
		#region IBizObjListDisplay Members
		public event BizObjChanged BizObjAdded;
		public event BizObjChanged BizObjDeleted;
		public event BizObjSelectedInfo BizObjSelected;
		public event BizObjChanged BizObjUpdated;

		public Privileges EditPrivilege
		{
			get{return m_editPriv;}
			set{m_editPriv = value;}
		}
		/// <summary>
		/// The value is kept as an int. The default -1 reads as "-1", and the setter's int.Parse
		/// throws on non-numeric text.
		/// </summary>
		public string MaxElements
		{
			get{return m_maxElements.ToString();}
			set{m_maxElements = int.Parse(value);}
		}
		/// <summary>
		/// The getter always returns null. The setter builds SelectedValues with one entry per
		/// column, in column order. A bound column passes its DataField value, and a null result
		/// becomes "". The column named DataTextField also sets the textbox text and
		/// m_initialValue, and the list is then saved under "SelectedValues".
		/// </summary>
		public IBizObj SelectedBizObj
		{
			get{return null;}
			set{
				SelectedValues.Clear();

				for(int i = 0; i < Columns.Columns.Count; i++)
				{
					Column col = (Column)Columns.Columns[i];
					object obj = col.getValueForRow("", value, col is Pelvoto.BoundColumn ? value.get(((BoundColumn)col).DataField) : null);
					string val = obj == null ? "" : obj.ToString();
					SelectedValues.Add(val);
					if(col.Name.CompareTo(DataTextField) == 0)
					{ TextBox.Value = m_initialValue = val;	}
				}

				if(State != null)
				{	State.State.put("SelectedValues", SelectedValues); }
			}
		}
		
		/// <summary>
		/// If SelectedValues is empty, it is restored from offline state first. Each bound column
		/// then writes the next value to an attribute named ID plus DataField, so ID "cbo" with
		/// field "Name" gives "cboName". The loop stops when the values run out.
		/// </summary>
		internal void setupScriptBizObjForSelected(XmlElement bizobj)
		{
			if(SelectedValues.Count == 0 && State.State.containsField("SelectedValues"))
			{ m_selectedRowValues = (List<string>)State.State.get("SelectedValues"); }
			int i = 0;
			foreach(Column col in Columns.Columns)
			{
				if(col is Pelvoto.BoundColumn)
				{
					if(i >= SelectedValues.Count)
						break;
					string key = this.ID + ((BoundColumn)col).DataField;
					string val = SelectedValues[i++];
					bizobj.SetAttribute(key, val);
				}
			}
		}
		/// <summary>
		/// With false, the script reads values from the bizobj attributes written by
		/// setupScriptBizObjForSelected. With true, it embeds the server-side stored values as
		/// escaped string literals.
		/// </summary>
		internal string getSetCurBizObjScript(bool forContainerReloadOnAjax)
		{
			string script = null;
			if(!forContainerReloadOnAjax)
			{
				script = string.Format("var combo = pelvoto.getComponent('{0}');" +
						"combo.SetTextValue(bizobj.getAttribute('{1}'));",
						ClientID, this.ID + DataTextField);
					
				for(int i = 0; i < Columns.Columns.Count; i++)
				{
					// Each column index writes to a hidden input named ClientID plus
					// "SelectedValue" plus the index, for example "cboSelectedValue0".
					script = string.Format("{0}$ntb('{1}SelectedValue{2}').value=bizobj.getAttribute('{3}');",
							script,
							ClientID, i, this.ID + ((Pelvoto.BoundColumn)Columns.Columns[i]).DataField									);
				}
			}
			else
			{
				if(SelectedValues.Count == 0 && State.State.containsField("SelectedValues"))
				{ m_selectedRowValues = (List<string>)State.State.get("SelectedValues"); }
				if(m_selectedRowValues != null) // have to test because may not have been
				{	// able to load
					string initialValue = m_initialValue;
					// Without an initial text, the stored value of the DataTextField column is
					// used instead.
					if(initialValue == null && DataTextField != null && SelectedValues.Count > 0)
					{	initialValue = m_selectedRowValues[calculateColIndex(DataTextField)]; }
					script = string.Format("var combo = pelvoto.getComponent('{0}');" +
							"combo.SetTextValue('{1}');"
							,ClientID, initialValue == null ? null : Alronia.Gui.AspNet.Ajax.Combo.jsEscape(initialValue));
					for(int i = 0; i < m_selectedRowValues.Count; i++)
					{
						script = string.Format("{0}$ntb('{1}SelectedValue{2}').value='{3}';",
							script,
							ClientID, i, Alronia.Gui.AspNet.Ajax.Combo.jsEscape(m_selectedRowValues[i])
							);
					}
				}
			}
			return script;
		}

		/// <summary>
		/// Lookup order: first the current data source by its key fields, then DataDetailBizRule
		/// called with the key, then, outside FilterService mode, DataSourceBizRule (with its
		/// parameter if set) searched by the first column. A hit goes through the SelectedBizObj
		/// setter. The key is kept so that showBizObjs can apply it again.
		/// </summary>
		public object SelectedBizObjKeyValue
		{
			get	{throw new NotImplementedException();}
			set
			{
				m_selectedKeyValue = value;
				IBizObj bizObj = null;
				IBizObjList source = Data.provider().getDataSource() as IBizObjList;
				if(source != null && value != null)
				{
					bizObj = source.search(source.objectType.KeyFieldNames, value);
				}
				if(bizObj == null)
				{
					if(DataDetailBizRule != null)
					{
						IResults results = Swaf.Application.currentApp.ruleMgr.execute(DataDetailBizRule, value);
						bizObj = results.CallResults as IBizObj;
					}
					else if(DataSourceBizRule != null && Mode != ComboMode.FilterService)
					{
						IResults queryResults = null;
						if(DataSourceBizRuleParam == null)
						{
							queryResults = Swaf.Application.currentApp.ruleMgr.execute(DataSourceBizRule);
						}
						else
						{
							queryResults = Swaf.Application.currentApp.ruleMgr.execute(DataSourceBizRule, DataSourceBizRuleParam);
						}
						source = queryResults.CallResults as IBizObjList;
						if(source != null)
						{
							bizObj = source.search(Columns.Columns[0].Name, value);
						}
						Exception ei = queryResults.ExceptionInfo;
					}
				}

				if(bizObj != null)
				{
					SelectedBizObj = bizObj;
				}
				else
				{
					// Stored values are cleared only for a null key. A non-null key that is not
					// found leaves the earlier selection in place.
					if(m_selectedKeyValue == null && State != null)
					{
                        State.State.put("SelectedValues", null);
					}
				}
			}
		}
		public void getSelectedBizObjs(IBizObjList selected)
		{throw new NotImplementedException();}
		public void setSelectedBizObjs(IBizObjList selected)
		{throw new NotImplementedException();}
		/// <summary>
		/// Binds the cursor's source list, then applies the remembered key again so the selection
		/// survives a list reload.
		/// </summary>
		public void showBizObjs(IBusinessProcess bizproc, IBizObjCursor cur, bool inContextOfOwnSelect)
		{
			IBizObjList list = cur.Source;
			Data.provider().setDataSource(list);
			if(m_selectedKeyValue != null)
			{ SelectedBizObjKeyValue = m_selectedKeyValue; }
		}
		public void updateBizObjs(IBizObjCursor cur)
		{}
		#endregion

		#region IWidget Members

		/// <summary>
		/// Sets the flag that getState turns into refresh="true".
		/// </summary>
		public virtual void refresh()
		{
			m_eventNeedsRefresh = true;
		}

		public BizProcWidgetType BizProcWidgetType
		{
			get
			{
				return BizProcWidgetType.other;
			}
			set
			{
				
			}
		}
		/// <summary>
		/// The setter also passes the string to the offline state through setParentBizProcIds, and
		/// OnLoad, OnPreRender and the event handlers read the id list from there.
		/// </summary>
		public string ParentBizProcIds
		{
			get
			{
				return (string)getOffline("m_parentBizProcIds");
			}
			set
			{
				putOffline("m_parentBizProcIds", value);
				if(BPC != null)
				{	State.setParentBizProcIds(value);	}
			}
		}
        public string WidgetId
        {
            get
            {
                return this.ClientID;
            }
        }
		#endregion

		#region IPelvotoClientControlMembers

        /// <summary>
        /// Reads the event name and bizProcId from the client document's root. A "bizobjselected"
        /// event (compared in lower case) for the first parent process marks this as the combo's
        /// own selection. Any other event, including a selection in another process, marks the
        /// combo for refresh.
        /// </summary>
        public void setState(System.Xml.XmlElement clientState) {
            ActiveBizProc apc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			string ev = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();
			bool forMe = clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(apc.OfflineState.Id) == 0;
			if(ev.CompareTo("bizobjselected") == 0 && forMe)
			{m_mySelectEvent = true;}
			else
				m_eventNeedsRefresh = true;
		}

        public void getState(System.Xml.XmlElement clientState, string pageHtml) {
            if (m_eventNeedsRefresh)
                clientState.SetAttribute("refresh", "true");
        }

        /// <summary>
        /// Event names are compared case-sensitively here, unlike in setState.
        /// </summary>
        public void processAjaxEvent(System.Xml.XmlElement eventInfo) {
            if(eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
            {
                string selVal = eventInfo.GetAttribute("value");
                processBizObjSelected(selVal);
            }
            else if(eventInfo.GetAttribute("event").CompareTo("bizObjRefresh") == 0)
            {
                ActiveBizProc at = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                if(at != null)
                {	at.BizProc.updateBizObj(true);}
            }
        }

		public bool CreateOnLoad
		{
			set{m_createOnLoad = value;}
		}

		public bool NeedToGenerateHtmlWithServerControls
		{
			get
			{
				return false;
			}
		}
        
		#endregion
		/// <summary>
		/// Key names are member names such as "m_drivenByBizProc". The value goes to offline state
		/// only when a coordinator exists, but the member of the same name is always set through
		/// Cmn.callPropertySet.
		/// </summary>
		protected void putOffline(string keyName, object val)
		{
			if(BPC != null)
			{
				State.State.put(keyName, val);
			}
			Cmn.callPropertySet(this, keyName, val);
		}
		/// <summary>
		/// Offline state wins. The member is read when there is no coordinator or when the stored
		/// value is null.
		/// </summary>
		protected object getOffline(string keyName)
		{
			object obj = (BPC == null ? null : State.State.get(keyName));
			if(obj == null)
			{
				obj = Cmn.callPropertyGet(this, keyName);
			}
			return obj;
		}
	}

    /// <summary>
    /// Button that fires a business-process action through AJAX on Pelvoto pages. getState pushes
    /// the action's enabled, visible and label values back to the browser.
    /// </summary>
    public class ActionButton : Swaf.Gui.AspNet2.ActionButton, IPelvotoClientControl
    {
		#region IPelvotoClientControlMembers
		public ActionButton():base(){}
		public ActionButton(ActiveWidget activeWidget):base(activeWidget){}
		
		/// <summary>
		/// {0} is the process id that prefixes "BizProc", {1} is the WidgetId, and {2} is an
		/// optional statement that hides the element.
		/// </summary>
		protected static string s_setupScript =
			@"
var c = new ClientControl(document.getElementById('{1}'), setActionButtonState, getActionButtonState);
c.id = '{1}';
{2}
{0}BizProc.addClientControl(c);
";
		/// <summary>
		/// setActionButtonState applies the enabled, visible and label attributes written by
		/// getState, and getActionButtonState sends the element's name as "action". It is
		/// registered once per page under the key "ActionGlobal".
		/// </summary>
		protected static string s_globalScript =
			@"
function setActionButtonState(stateEl)
{
	try
	{
	this.dhtmlObj.disabled = stateEl.getAttribute('enabled').toLowerCase() == 'true'?false:true;
	this.dhtmlObj.style.display = stateEl.getAttribute('visible').toLowerCase() == 'true'?'inline':'none';
	var label = stateEl.getAttributeNode('label');
	if(label != null)
		this.dhtmlObj.innerHTML = label.text;
	}catch(e){}
}
function getActionButtonState(stateEl)
{
	try{stateEl.setAttribute('action', this.dhtmlObj.name);}catch(e){}
}
";

		/// <summary>
		/// Client wiring happens only when the trigger is not canceled, the coordinator finds
		/// process actions, and the page is a Pelvoto page or an AJAX-enabled PelvotoBasePage. Only
		/// the first action is used.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			bool needClientEvent = false;
			List<IAction> bizProcActions = null;
			if(!m_canceledTrigger)
			{
				bizProcActions = BPC.getBizProcActions(Actions);
				if(bizProcActions.Count > 0)
				{
					if(Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
					{
						needClientEvent = true;
						this.UseSubmitBehavior = false;
						string afterClientClick = "return false;";
						if(AfterClientClick != null)
						{ afterClientClick = AfterClientClick; }
						string triggerParam = TriggerParam == null ? "" : TriggerParam;
						// A "javascript:"-prefixed parameter becomes a raw JavaScript expression,
						// so "javascript:getId()" becomes getId(). Any other text becomes a quoted
						// literal, so 42 becomes "42".
						if(triggerParam.StartsWith("javascript:", StringComparison.CurrentCultureIgnoreCase))
						{ triggerParam = triggerParam.Substring("javascript:".Length);	}
						else
						{ triggerParam = string.Format("\"{0}\"", triggerParam); }

						IAction action = bizProcActions[0];
						if(TriggerParam == null)
						{
							// Example: process "ord", widget "btn", action "save", no client
							// script and no AfterClientClick give:
							// ordBizProc.triggerEvent("btn","save");return false;
							this.ClientClick = string.Format("{3}{0}BizProc.triggerEvent(\"{1}\",\"{4}\");{2}",
								action.ParentProcess.Id, WidgetId, afterClientClick, m_clientScript, action.Id);
						}
						else
						{
							this.ClientClick = string.Format("{3}{0}BizProc.triggerEvent(\"{1}\",\"{4}\", {5});{2}",
								action.ParentProcess.Id, WidgetId, afterClientClick, m_clientScript, action.Id, triggerParam);
						}
						this.Page.ClientScript.RegisterStartupScript(typeof(ActionButton), "ActionGlobal", s_globalScript, true);
					}
				}
			}
			
			// The base prerender runs after ClientClick is set.
			base.OnPreRender(e);
			if(needClientEvent)
			{
				// A button that starts hidden is hidden by the setup script on the client rather
				// than left unrendered.
				this.Page.ClientScript.RegisterStartupScript(
					typeof(ActionButton), 
					WidgetId, 
					string.Format(s_setupScript, bizProcActions[0].ParentProcess.Id, WidgetId,
                    !InnerVisible ? "c.dhtmlObj.style.display = 'none';" : ""),
					true);
                InnerVisible = true; //allows us to process attribute bindings when reloading data on ajax event;
			}
		}

        /// <summary>
        /// The client's state is ignored.
        /// </summary>
        public void setState(System.Xml.XmlElement clientState) {
            
        }

        /// <summary>
        /// Nothing is written when the trigger is canceled. With an action, enabled and visible are
        /// sent, where visible means any availability other than none. Without an action, the
        /// action is blanked and enabled is set to false. A label is sent only when Text is
        /// non-empty.
        /// </summary>
        public void getState(System.Xml.XmlElement clientState, string pageHtml) {
            if (m_canceledTrigger)
                return;
            IAction action = getActionForAvailability();
            if (action != null)
            {
                clientState.SetAttribute("enabled", action.Enabled.ToString());
                clientState.SetAttribute("visible", (action.Availability != ActionAvailability.none).ToString());
            }
            else
            {
                clientState.SetAttribute("action", "");
                clientState.SetAttribute("enabled", false.ToString());
            }
            if (Text != null && Text != "")
                clientState.SetAttribute("label", Text);
        }

        /// <summary>
        /// A "bizObjSelected" event is sent to the first parent process. Any other event runs
        /// OnClick, using the event's non-empty value as TriggerParam for that call and then
        /// putting back the earlier value when one existed.
        /// </summary>
        public void processAjaxEvent(System.Xml.XmlElement eventInfo) {
            if (eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
            {
                string selVal = eventInfo.GetAttribute("value");
                ActiveBizProc actProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                actProc.BizProc.selectBizObj(selVal, this);
            }
            else
            {
                string thisTriggerparam = null;
                string triggerParam = eventInfo.GetAttribute("value");
                if (!Cmn.IsEmpty(triggerParam))
                {
                    thisTriggerparam = TriggerParam;
                    TriggerParam = triggerParam;
                }
                OnClick();
                if (thisTriggerparam != null)
                    TriggerParam = thisTriggerparam;
            }
        }

        public bool NeedToGenerateHtmlWithServerControls
		{
			get
			{
				return false;
			}
		}

		public bool CreateOnLoad
		{
			set{m_createActiveOnLoad = value;}
		}
		#endregion
   }
	
}
