/*
 * Binds a Pelvoto grid to a business process: the grid shows the process's biz object list and
 * sends row selection, cell edits and new rows back as changes to that process. OnLoad either
 * registers the grid as an active widget or restores its saved columns. It also emits the client
 * row-select script and points the grid's data URL at the live stream handler. OnPreRender saves
 * the columns into the widget's offline state, so that a later request can rebuild them before it
 * parses client edits. setState and processAjaxEvent receive client changes, processClientMods
 * applies them to the parent process, and getState reports refresh and row count back to the
 * client.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using Pelvoto;
using Swaf.BizObj;
using Alronia.Gui.AspNet;

namespace Alronia.Gui.AspNet.Pelvoto2
{
public class Grid : Pelvoto.Grid, Swaf.Gui.IBizObjListDisplay2, Swaf.Gui.IBizObjListDisplay, IPelvotoClientControl, Swaf.Gui.IWidget
{
	/// <summary>
	/// Defaults to Edit and is only read and written through EditPrivilege.
	/// </summary>
	protected Swaf.Security.Privileges m_editPriv = Swaf.Security.Privileges.Edit;
    protected string m_dataDetailBizRule;
    protected string m_dataSourceBizRule;
    protected object m_dataSourceBizRuleParam;
	/// <summary>
	/// -1 until MaxElements is set.
	/// </summary>
	protected int m_maxElements = -1;
	protected string m_parentBizProcIds;
	/// <summary>
	/// Set by setState only for a bizObjSelected event from this grid's own parent process, and
	/// cleared again when the same request carries updates.
	/// </summary>
	protected bool m_mySelectEvent;
	protected bool m_eventNeedsRefresh;
	/// <summary>
	/// Raw client update text, waiting for processClientMods; it is set to null once parsed so the
	/// same edits are applied only once.
	/// </summary>
	protected string m_clientBizObjMods;
	/// <summary>
	/// When false, OnLoad skips widget creation and reloads the columns saved by the previous
	/// OnPreRender instead.
	/// </summary>
	protected bool m_createOnLoad = true;
	protected bool m_updateOnRowChanged = true;
	protected bool m_ajaxEventOnRowSelect = true;
	protected bool m_drivenByBizProc = true;

	public Grid()
	{
	}

	public Grid(Swaf.Gui.ActiveWidget widget)
	{
		this.ID = widget.State.Id;
	}

	/// <summary>
	/// The pi and bpi query values are read back by PrisatorXmlDataHandler.getDataSource to find
	/// the page state and the business process.
	/// </summary>
	protected static string s_ajaxUrl = "/PelvotoLiveStreamHandler.aspx?pi={0}&bpi={1}";

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e); 
		if(m_createOnLoad)
		{
			Swaf.Gui.WidgetOfflineState state = State;
			Swaf.Gui.ActiveWidget aw = new Swaf.Gui.ActiveWidget(this, BPC, state);
			BPC.defineActiveWidget(aw);
		}
		else
		{
			// Depends on a previous request having stored the columns in OnPreRender; a missing or
			// wrong-typed entry leaves m_columns null.
			m_columns = State.State["columns"] as ColumnsEntity;
		}

		// The script finds the data element whose xi matches the row index, reads its xk key and
		// raises bizObjSelected on the parent process's client object. Rows redrawn while the grid
		// is reading HTML are ignored.
		Page.ClientScript.RegisterClientScriptBlock(typeof(Grid), "PerGrid" + this.ClientID, string.Format(@"
	function {1}RowSel(g,ri)
	{{
		if(g.inHtmlRead)
			return;
		var d=g.datatable.xmlDoc.selectSingleNode('//'+pelvoto.xml.nsPrefix+'data/'+pelvoto.xml.nsPrefix+'e[@xi='+ri+']');
		var k = d.getAttribute('xk');
		{0}BizProc.triggerEvent('{1}', 'bizObjSelected', k);
		//document.getElementById('testout').innerHTML += 'xx<br/>';
		//alert('wait');
		//debugger;
	}}
	var {1}ParentBizProc = '{0}BizProc';
", ParentBizProcIds, this.ClientID), true);
		// Hooks the script above to row focus, so each focused row fires a selection event back to
		// the server.
		if(AjaxEventOnRowSelect)
			base.ClientEvents.RowFocus = ClientID + "RowSel(arguments[1].grid, arguments[1].row.row);";

		// Only the first parent business process id is used, both here and in every later event
		// handler.
		Swaf.Gui.ActiveBizProc bizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
		string ajaxUrl = string.Format(s_ajaxUrl, BPC.PageState.PageId, bizProc.OfflineState.Id);
		base.GetDataUrl = ajaxUrl;
	}

	protected override void OnPreRender(EventArgs e)
	{
		base.OnPreRender (e);

		string extendedGridScriptUrl = Page.ClientScript.GetWebResourceUrl(typeof(Grid), "SolveLio.Alronia.Gui.AspNet.Pelvoto2.script.ExtendedGrid.js");
		Page.ClientScript.RegisterClientScriptInclude("SwafGrid.ExtendedGridScript", extendedGridScriptUrl);

		// Each finished cell edit goes to the client function from ExtendedGrid.js, which is
		// included just above.
		if(UpdateOnRowChange)
			base.ClientEvents.AfterCellEdit = "gridCellEditComplete(eventArgs)";

		// Saved at the end of each request so that OnLoad with CreateOnLoad off and
		// processClientMods can rebuild columns on the next one.
		State.State["columns"] = base.Columns;
	}

	protected Swaf.Gui.AspNet2.BizProcCoordinator BPC
	{
		// Null when the hosting page does not implement IPage; State, putOffline and getOffline
		// then stop using offline storage.
		get	{return (this.Page as Swaf.Gui.AspNet2.IPage != null) ? ((Swaf.Gui.AspNet2.IPage)this.Page).BPC : null;}
	}

	protected Swaf.Gui.WidgetOfflineState State
	{
		get
		{
			Swaf.Gui.WidgetOfflineState offlineState = null;
			// The offline state is keyed by WidgetId, which is the ClientID, so it stays the same
			// across postbacks and AJAX calls.
			offlineState = BPC != null ? BPC.getWidgetOfflineState(WidgetId) : null;
			if(offlineState == null && BPC != null)
			{
				// Made on first access with the parent process ids and the list widget type, so
				// every later caller gets the same registered state.
				BPC.addWidgetOfflineState(offlineState = new Swaf.Gui.WidgetOfflineState(WidgetId, this.GetType().AssemblyQualifiedName));
				offlineState.setParentBizProcIds(m_parentBizProcIds);
				offlineState.BizProcWidgetType = BizProcWidgetType;
			}
			return offlineState;
		}
	}

	#region accessors

    /// <summary>
    /// Stored through the offline state. When the state holds no value, the getter falls back to
    /// the named member.
    /// </summary>
    public bool DrivenByBizProc {get {return (bool)getOffline("m_drivenByBizProc");} set {putOffline("m_drivenByBizProc", value);}}
	#endregion accessors

#region event handling

	public event Swaf.Gui.BizObjChanged BizObjAdded;
    public event Swaf.Gui.BizObjChanged BizObjDeleted;
    public event Swaf.Gui.BizObjSelectedInfo BizObjSelected;
    public event Swaf.Gui.BizObjChanged BizObjUpdated;

#endregion event handling

#region IBizListOfClientSideEvents

	public string DataDetailBizRule
	{
		get	{ return m_dataDetailBizRule; }
        set { m_dataDetailBizRule = value; }
	}

	public string DataSourceBizRule
	{
        get { return m_dataSourceBizRule; }
        set { m_dataSourceBizRule = value; }
    }

	public string DataSourceBizRuleParam
    {
        // The value is stored as an object, so the getter returns null when it was set to a
        // non-string.
        get { return m_dataSourceBizRuleParam as string; }
        set { m_dataSourceBizRuleParam = value; }
    }
	
	public Swaf.Security.Privileges EditPrivilege
	{
		get	{ return m_editPriv; }
		set	{ m_editPriv = value; }
	}

	public string MaxElements
	{
		get	{ return m_maxElements.ToString();}
		// Int32.Parse throws for text that is not a whole number, for example "ten"; "25" gives
		// 25.
		set { m_maxElements = Int32.Parse(value);}
	}

	public bool UpdateOnRowChange
	{
		get	{ return m_updateOnRowChanged;}
		set { m_updateOnRowChanged = value;}
	}

	public bool AjaxEventOnRowSelect
	{
		get	{ return m_ajaxEventOnRowSelect;}
		set { m_ajaxEventOnRowSelect = value;}
	}


#endregion IBizListOfClientSideEvents

#region IBizObjListDisplay members

	public Swaf.BizObj.IBizObj SelectedBizObj
	{
		get {throw new NotSupportedException();}
		set {throw new NotSupportedException();}
	}

	public object SelectedBizObjKeyValue
	{
		get {throw new NotSupportedException();}
		set {
			// An empty value clears the selection; any other key becomes the only selected row id,
			// for example 42 becomes {"42"}.
			if(Swaf.Cmn.IsEmpty(value))
				base.SelectedRowIds = new string[0];
			else
				base.SelectedRowIds = new string[]{value.ToString()};
		}
	}

	public void getSelectedBizObjs(Swaf.BizObj.IBizObjList selected)
	{
		string[] ids = base.SelectedRowIds;
		if(ids != null && ids.Length>0)
		{
			// Selection is mapped back only when the bound data source is a biz object list;
			// otherwise nothing is added.
			IBizObjList mine = this.Data.provider().getDataSource() as IBizObjList;
			if(mine != null)
			{
				object keyValue;
				foreach(string id in ids)
				{
					// Row ids are strings, so each one is converted to the list's key type before
					// the key field search.
					keyValue = mine.objectType.convertValueToKeyType(id);
					selected.Add(mine.search(mine.objectType.KeyFieldNames, keyValue));
				}
			}
		}
	}

	public void setSelectedBizObjs(Swaf.BizObj.IBizObjList selected)
	{
		// A null list leaves the current selection unchanged.
		if(selected != null)
		{
			base.SelectedRowIds = new string[selected.Count];
			for(int i=0; i<selected.Count; i++)
			{
				base.SelectedRowIds[i] = selected[i].KeyValue.ToString();
			}
		}
	}

	public void showBizObjs(Swaf.Gui.IBusinessProcess bizproc, Swaf.BizObj.IBizObjCursor cur, bool inContextOfOwnSelect)
	{
		// The grid is bound to the cursor's whole source list, not to the cursor position.
		IBizObjList bizobjs = cur.Source;
		this.Data.provider().setDataSource(bizobjs);
	}

	public void updateBizObjs(Swaf.BizObj.IBizObjCursor cur)
	{
	}

#endregion IBizObjListDisplay members

#region Widget members

	protected virtual void processClientMods()
	{
		// Client edits can only be parsed against the columns, so saved columns are restored first
		// when this request has not built any.
		if(this.m_columns.Columns.Count == 0 && this.State.State["columns"] as ColumnsEntity != null)
			this.m_columns = this.State.State["columns"] as ColumnsEntity;			// restore widget client state
		if(this.m_clientBizObjMods != null && base.Columns.Columns.Count > 0)
		{
			Swaf.Gui.ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0] as string);
			IBizObjList bizobjs = bizproc.BizProc.SourceBizObjs;
			AjaxSaveDataHandlerEventArgs args = new AjaxSaveDataHandlerEventArgs(m_clientBizObjMods, base.Columns);
			// Cleared before the loop so a re-entrant call through the business process cannot
			// apply the same edits twice.
			m_clientBizObjMods = null;
			for(int i=0; i<args.Count; i++)
			{
				IRow row = args[i];
				switch(row.UpdateAction)
				{
					case UpdateAction.Delete:
						bizproc.BizProc.deleteBizObj(row.RowKey);
						break;
					case UpdateAction.Update:
					{
						// An updated row is found first in the source list, then through the
						// business process, and otherwise created as a new object with the row's
						// key.
						object keyValue = bizobjs.objectType.convertValueToKeyType(row.RowKey.ToString());
						IBizObj bizObj = bizobjs.search(bizobjs.objectType.KeyFieldNames, keyValue);
						if(bizObj == null) bizObj = bizproc.BizProc.getBizObj(row.RowKey);
						if(bizObj == null)
						{
							bizObj = bizproc.BizProc.createNewBizObj();
							bizObj.put(bizObj.type.KeyFieldNames, keyValue);
						}
						if(bizObj == null)
							continue;

						// After the dirty flags are cleared, only values put during this loop
						// count as dirty.
						bizObj.clearDirtyFlags();
						foreach(Column col in base.Columns.Columns)
						{
							// Only data columns whose text differs are copied. With
							// covertToString, null and "" compare equal, so a null field against
							// an empty cell is skipped, while null against "Bob" is written.
							if(col.getContributesToData() && !bizObj.isDirty(col.Name) && String.Compare(covertToString(bizObj.get(col.Name)), covertToString(row[col.Name])) != 0)
							{
								bizObj.put(col.Name, row[col.Name]);
							}
						}
						bizproc.BizProc.updateBizObj(bizObj);
						break;
					}
					case UpdateAction.Insert:
					{
						IBizObj bizObj = bizproc.BizProc.createNewBizObj();
						foreach(Column col in base.Columns.Columns)
						{
							// Insert compares against a new object's defaults, so only cells that
							// differ from those defaults are written.
							if(col.getContributesToData() && !bizObj.isDirty(col.Name) && String.Compare(covertToString(bizObj.get(col.Name)), covertToString(row[col.Name])) != 0)
							{
								bizObj.put(col.Name, row[col.Name]);
							}
						}
						bizproc.BizProc.updateBizObj(bizObj);
						break;
					}
				}
			}
			m_clientBizObjMods = null;
		}
	}

	protected string covertToString(object val)
	{
		// Maps null to "" so that missing values compare as empty strings.
		return val != null ? val.ToString() : "";
	}

	public Swaf.Gui.BizProcWidgetType BizProcWidgetType
	{
		get	{ return Swaf.Gui.BizProcWidgetType.list;}
		set {}
	}

	public string ParentBizProcIds
	{
		get
		{
			return this.m_parentBizProcIds;
		}
		set
		{
			this.m_parentBizProcIds = value;
		}
	}

	public virtual void refresh()
	{
		// Only sets a flag; the client is told to reload in getState, at the end of the request.
		m_eventNeedsRefresh = true;
	}

	protected void putOffline(string keyName, object val)
	{
		if(BPC != null)
			State.State.put(keyName, val);
		Swaf.Cmn.callPropertySet(this, keyName, val);
	}

	protected object getOffline(string keyName)
	{
		object val = BPC == null ? null : State.State.get(keyName);
		if(val == null)
			val = Swaf.Cmn.callPropertyGet(this, keyName);
		return val;
	}

	public string WidgetId
	{
		get {return ClientID;}
	}

#endregion Widget members


#region IPelvotoClientControl implementation

	public bool CreateOnLoad {set {this.m_createOnLoad = value;}}

	public void setState(XmlElement clientState)
	{
		Swaf.Gui.ActiveBizProc abp = this.BPC.getActiveBizProc(this.State.ParentBizProcIds[0]);

		// Event name and process id are read from the document root, not from this widget's
		// element. The event name is lowercased, so the selection check ignores case.
		string eventName = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();
		bool bizProcIdMatches = clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(abp.OfflineState.Id) == 0;
		if(eventName.CompareTo("bizobjselected")==0 && bizProcIdMatches != false)
			m_mySelectEvent = true;
		else
			m_eventNeedsRefresh = true;

		string selectedRows = clientState.GetAttribute("selectedRows");
		if(!Swaf.Cmn.IsEmpty(selectedRows))
			m_selectedRowInfoField.Value = selectedRows;

		string updates = clientState.GetAttribute("updates");
		if(!Swaf.Cmn.IsEmpty(updates))
		{
			// A request that carries edits is not treated as this grid's own selection, even when
			// the event matched.
			m_mySelectEvent = false;
			m_clientBizObjMods = updates;
			processClientMods();
			// Removed after processing so the same edits are not read from this element again.
			clientState.RemoveAttribute("updates");
		}
	}

	public void getState(XmlElement clientState, string pageHtml)
	{
		if(m_eventNeedsRefresh)
			clientState.SetAttribute("refresh", "true");
		// rowCount is reported only when the bound source is a biz object list.
		IBizObjList bobjs = this.Data.provider().getDataSource() as IBizObjList;
		if(bobjs != null)
			clientState.SetAttribute("rowCount", bobjs.numElements.ToString());
	}

	public void processAjaxEvent(XmlElement eventInfo)
	{
		// Unlike setState, these event name comparisons are case-sensitive.
		if(eventInfo.GetAttribute("event").CompareTo("bizObjSelected")==0)
		{
			string bizObjKey = eventInfo.GetAttribute("value");
			Swaf.Gui.ActiveBizProc abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			abp.BizProc.selectBizObj(bizObjKey, this);
		}
		else if(eventInfo.GetAttribute("event").CompareTo("bizObjUpdated")==0)
		{
			Swaf.Gui.ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			// Re-bound before applying edits so they are matched against the process's current
			// list.
			this.Data.provider().setDataSource(bizproc.BizProc.SourceBizObjs);	// need to recreate this list as we may have recreated or reloaded biz objects
			m_clientBizObjMods = eventInfo.GetAttribute("value");
			processClientMods();
		}
		else if(eventInfo.GetAttribute("event").CompareTo("addBizObj")==0)
		{
			Swaf.Gui.ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			// Adds a blank object through the process; the grid picks it up from the process's
			// source list.
			IBizObj bizObj = bizproc.BizProc.createNewBizObj();
			bizproc.BizProc.updateBizObj(bizObj);
		}
	}

	public bool NeedToGenerateHtmlWithServerControls
	{
		get {return false;}
	}

#endregion IPelvotoClientControl implementation

}
}
