/*
 * An ASP.NET grid control that ties a Pelvoto grid to the page's BizProcCoordinator (BPC), keeps
 * its settings in per-widget offline state, and turns client-side Ajax traffic into calls on its
 * parent business process. OnLoad either registers the widget with the BPC or restores saved
 * columns. It then emits the row-selection script and the data URL. OnPreRender saves the columns
 * back into state. setState and processAjaxEvent receive client XML, route row selections to the
 * parent business process and apply row edits through processClientMods. getState reports a
 * refresh flag and the row count back to the client.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Security;

using Pelvoto;

namespace Alronia.Gui.AspNet.Ajax
{
	public class Grid : Pelvoto.Grid, IBizObjListDisplay2, IAjaxClientControl
	{
		public Grid() {}
		/// <summary>
		/// Takes its control ID from the widget's offline state id, so the server control and its
		/// offline state share one key.
		/// </summary>
		public Grid(ActiveWidget widget) : base()
		{
			ID = widget.State.Id;
		}

		public bool IsPartOfParentAjaxControl
		{
			get { return m_isPartOfParentAjaxControl; }
			set { m_isPartOfParentAjaxControl = value; }
		}

		/// <summary>
		/// With m_createOnLoad true, the grid defines a new ActiveWidget. When it is false, the
		/// grid keeps any ColumnsEntity saved under "columns" by an earlier OnPreRender.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			
			// defining the widget will register it with the BPC too.
			
			if (m_createOnLoad)
			{
				WidgetOfflineState s = State;
				ActiveWidget aw = new ActiveWidget(this, BPC, s);
				BPC.defineActiveWidget(aw);
			}
			else
			{
				// grid will have been re-created from what's reported as current state from the client
				// hope that state information hasn't been lost do to the infrequent interval of onPageRelease
				// messages in the client.
				if (State.State["columns"] != null)
					m_columns = State.State["columns"] as ColumnsEntity;
			}

			// The script key includes ClientID, so each grid registers its own block. In the
			// format string {0} is ParentBizProcIds, {1} is ClientID, and doubled braces become
			// literal braces. For example, ClientID "g1" with parent "bp" yields g1RowSel calling
			// bpBizProc.triggerEvent('g1','bizObjSelected',k). Here k is the xk key of the data
			// row whose xi matches the row index.
			Page.ClientScript.RegisterClientScriptBlock(
				typeof(Grid),
				"PerGrid" + ClientID,
				string.Format(
@"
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
"		, ParentBizProcIds, ClientID), true);
			
			// Binds the generated g1RowSel-style function to the client RowFocus event, passing
			// the grid and the focused row index.
			if (AjaxEventOnRowSelect)
				ClientEvents.RowFocus = ClientID + "RowSel(arguments[1].grid, arguments[1].row.row);";

			//register get data url.
			ActiveBizProc bp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			// Only the first parent business process id is used. The page id and that process's id
			// fill the pi and bpi query values of s_ajaxUrl.
			GetDataUrl = String.Format(s_ajaxUrl, BPC.PageState.PageId, bp.OfflineState.Id);
		}

		protected override string WrapperDivAttributes
		{
			get { return string.Format("id='{0}'", OuterDivClientId); }
		}

		/// <summary>
		/// Id of the wrapper div, e.g. "g1Outer" for ClientID "g1". It is emitted through
		/// WrapperDivAttributes.
		/// </summary>
		protected virtual string OuterDivClientId
		{
			get { return ClientID + "Outer";}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (UpdateOnRowChange)
			{
				// Appends to any existing AfterCellEdit handler with a ";" separator so an earlier
				// handler keeps running.
				ClientEvents.AfterCellEdit += (Cmn.IsEmpty(ClientEvents.AfterCellEdit) ? "" : ";") + "gridCellEditComplete(eventArgs)";
			}

			// when in an ajax page, this sometimes doesn't get recreated and so, we lose the column edits
			State.State["columns"] = Columns;
		}

		/// <summary>
		/// Null when the hosting page does not implement IPage. State and the offline helpers then
		/// fall back to non-state behavior.
		/// </summary>
		protected Swaf.Gui.AspNet2.BizProcCoordinator BPC
		{
			get
			{
				if (Page is IPage)
					return (Page as IPage).BPC;
				return null;
			}
		}

		/// <summary>
		/// Looks up the offline state by WidgetId (the ClientID). If none exists, it creates and
		/// registers one with the assembly-qualified type name and copies in the parent ids and
		/// widget type. It returns null without a BPC.
		/// </summary>
		protected WidgetOfflineState State
		{
			get
			{
				WidgetOfflineState ws = BPC == null ? null : BPC.getWidgetOfflineState(WidgetId);
				if (ws == null && BPC != null)
				{
					BPC.addWidgetOfflineState(ws = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName));
					ws.setParentBizProcIds(m_parentBizProcIds);
					ws.BizProcWidgetType = BizProcWidgetType;
				}
				return ws;
			}
		}

		public bool DrivenByBizProc
		{
			// Read through getOffline, so a value in offline state takes precedence over the
			// property lookup by the same key name.
			get { return (bool)getOffline("m_drivenByBizProc"); }
			set { putOffline("m_drivenByBizProc", value); }
		}

		public event Swaf.Gui.BizObjChanged BizObjAdded;
		public event Swaf.Gui.BizObjChanged BizObjDeleted;
		public event Swaf.Gui.BizObjSelectedInfo BizObjSelected;
		public event Swaf.Gui.BizObjChanged BizObjUpdated;
		public string DataDetailBizRule
		{
			set { m_dataDetailBizRule = value; }
			get { return m_dataDetailBizRule; }
		}

		public string DataSourceBizRule
		{
			set { m_dataSourceBizRule = value; }
			get { return m_dataSourceBizRule; }
		}
		public string DataSourceBizRuleParam
		{
			set { m_dataSourceBizRuleParam = value; }
			get { return m_dataSourceBizRuleParam as string; }
		}
		public Swaf.Security.Privileges EditPrivilege
		{
			set { m_editPriv = value; }
			get { return m_editPriv; }
		}
		/// <summary>
		/// Stored as an int; a non-numeric string makes int.Parse throw FormatException. The
		/// default -1 is set in the field below.
		/// </summary>
		public string MaxElements
		{
			set { m_maxElements = int.Parse(value); }
			get { return m_maxElements.ToString(); }
		}
		public bool UpdateOnRowChange
		{
			set { m_updateOnRowChanged = value; }
			get { return m_updateOnRowChanged; }
		}

		public bool AjaxEventOnRowSelect
		{
			set { m_ajaxEventOnRowSelect = value; }
			get { return m_ajaxEventOnRowSelect; }
		}

		public bool RefreshGridFromColumnChange
		{
			set { m_refreshGridFromColChange = value; }
			get { return m_refreshGridFromColChange; }
		}

		protected string	m_dataDetailBizRule = null;
		protected string	m_dataSourceBizRule = null;
		protected object	m_dataSourceBizRuleParam = null;
		protected Privileges m_editPriv = Privileges.ReadOnly | Privileges.Edit;
		protected int		m_maxElements = -1;
		protected string	m_parentBizProcIds = null;
		protected bool m_createOnLoad = true;

		/// <summary>
		/// Set when a bizObjSelected event came from this grid's own parent business process.
		/// </summary>
		protected bool		m_mySelectEvent = false;
		protected bool		m_updateOnRowChanged = true;
		protected bool		m_ajaxEventOnRowSelect = true;
		/// <summary>
		/// Set by refresh and by non-own events; getState turns it into a refresh="true" attribute
		/// for the client.
		/// </summary>
		protected bool		m_eventNeedsRefresh = false;
		/// <summary>
		/// Raw update text from the client, waiting for processClientMods to parse it.
		/// </summary>
		protected string	m_clientBizObjMods = null;
		/// <summary>
		/// Once true, processClientMods ignores further updates for the lifetime of this control
		/// instance.
		/// </summary>
		protected bool		m_processedAjaxUpdateData = false;
		protected bool m_refreshGridFromColChange = false;

		protected bool m_isPartOfParentAjaxControl = false;
		protected bool m_drivenByBizProc = true;
		
		public IBizObj SelectedBizObj
		{
			set { throw new NotImplementedException(); }
			get { throw new NotImplementedException(); }
		}

		public object SelectedBizObjKeyValue
		{
			// An empty value clears the selection; any other value becomes the single selected row
			// id via ToString.
			set {
				if (Cmn.IsEmpty(value))
				{
					SelectedRowIds = new string [0];
					return;
				}
				SelectedRowIds = new string[]{value.ToString()};
			}
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Converts each selected row id to the list's key type and searches the current data
		/// source for it. The method returns early when nothing is selected or the source is not an
		/// IBizObjList.
		/// </summary>
		public void getSelectedBizObjs(IBizObjList selected)
		{
			string[] sel = SelectedRowIds;
			if (sel == null || sel.Length <= 0)
				return;

			IBizObjList dsbo = Data.provider().getDataSource() as IBizObjList;
			if (dsbo == null)
				return;

			foreach(string s in sel)
			{
				object key = dsbo.objectType.convertValueToKeyType(s);
				selected.Add(dsbo.search(dsbo.objectType.KeyFieldNames, key));
			}
		}

		public void setSelectedBizObjs(IBizObjList selected)
		{
			if (selected != null)
			{
				// A null list leaves the current selection unchanged; otherwise each object's
				// KeyValue string becomes a row id.
				SelectedRowIds = new string[selected.Count];
				for (int i = 0; i < selected.Count; i++)
				{
					SelectedRowIds[i] = selected[i].KeyValue.ToString();
				}
			}
		}

		public void showBizObjs(
			Swaf.Gui.IBusinessProcess bizproc,
			Swaf.BizObj.IBizObjCursor cur,
			bool inContextOfOwnSelect)
		{
			// Only the cursor's underlying source list is bound; the cursor position and the other
			// arguments are not used.
			Data.provider().setDataSource(cur.Source); 
		}
		
		public void updateBizObjs(Swaf.BizObj.IBizObjCursor cur) 	{}

		/// <summary>
		/// Only sets a flag; the client learns of it in the next getState response.
		/// </summary>
		public virtual void refresh()
		{
			m_eventNeedsRefresh = true;
		}

		/// <summary>
		/// Always reports the default value and discards assignments.
		/// </summary>
		public BizProcWidgetType BizProcWidgetType
		{
			get { return default(BizProcWidgetType); }
			set { }
		}

		public string ParentBizProcIds
		{
			get { return m_parentBizProcIds; }
			set { m_parentBizProcIds = value; }
		}

		/// <summary>
		/// The event name and bizProcId come from the owning document's root element, not from
		/// clientState itself. The name is lower-cased before comparison, so any casing of
		/// bizObjSelected matches.
		/// </summary>
		public void setState(XmlElement clientState)
		{
			ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			// update selection
			string eventName = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();
			bool isThisBizProcEvent = clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(bizproc.OfflineState.Id) == 0;
			if (eventName.CompareTo("bizobjselected") == 0 && isThisBizProcEvent)
				m_mySelectEvent = true;
			else
				m_eventNeedsRefresh = true;
			string selected = clientState.GetAttribute("selectedRows");
			if (!Cmn.IsEmpty(selected))
				m_selectedRowInfoField.Value = selected;

			// update value if changed.

			string data = clientState.GetAttribute("updates");
			if (!Cmn.IsEmpty(data))
			{
				m_mySelectEvent = false;
				m_clientBizObjMods = data;
				processClientMods();
				// Removing the attribute keeps the same updates from being applied again if this
				// element is processed later.
				clientState.RemoveAttribute("updates");
			}
		}
		
		public void getState(XmlElement clientState, string pageHtml)
		{
			if (m_eventNeedsRefresh)
				clientState.SetAttribute("refresh", "true");

			IBizObjList bizObjs = Data.provider().getDataSource() as IBizObjList;

			if (bizObjs != null)
				clientState.SetAttribute("rowCount", bizObjs.numElements.ToString());
		}

		protected static string s_ajaxUrl = "/BaseCode/PelvotoLiveStreamHandler.aspx?pi={0}&bpi={1}";
		
		/// <summary>
		/// Event names here are compared case-sensitively. Events other than the three handled
		/// names are ignored.
		/// </summary>
		public void processAjaxEvent(XmlElement eventInfo)
		{
			if (eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
			{
				string value = eventInfo.GetAttribute("value");
				ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				bizproc.BizProc.selectBizObj(value, this);
				return;
			}

			if (eventInfo.GetAttribute("event").CompareTo("bizObjUpdated") == 0)
			{
				ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				// Rebinds the grid to the business process's source list before applying edits, so
				// getState reports the current row count.
				Data.provider().setDataSource(bizproc.BizProc.SourceBizObjs);
				m_clientBizObjMods = eventInfo.GetAttribute("value");
				processClientMods();
				return;
			}
			
			if (eventInfo.GetAttribute("event").CompareTo("addBizObj") == 0)
			{
				ActiveBizProc	bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				IBizObj bo = bizproc.BizProc.createNewBizObj();
				bizproc.BizProc.updateBizObj(bo);
			}
		}


		/// <summary>
		/// Write-only; false makes OnLoad restore columns from state instead of defining a new
		/// ActiveWidget.
		/// </summary>
		public bool CreateOnLoad
		{
			set { m_createOnLoad = value; }
		}

		public bool NeedToGenerateHtmlWithServerControls
		{
			get { return false; }
		}
		
		public string WidgetId
		{
			get { return this.ClientID; }
		}

		/// <summary>
		/// Stores the value in offline state when a BPC exists. In all cases, it also passes the
		/// value to Cmn.callPropertySet under the same key name.
		/// </summary>
		protected void putOffline(string keyName, object val)
		{
			if (BPC != null)
				State.State.put(keyName, val);
			Cmn.callPropertySet(this, keyName, val);
		}
		/// <summary>
		/// Offline state wins; Cmn.callPropertyGet is consulted only when state is missing or holds
		/// null.
		/// </summary>
		protected object getOffline(string keyName)
		{
			object ret = BPC == null ? null : State.State.get(keyName);
			if (ret == null)
				ret = Cmn.callPropertyGet(this, keyName);
			return ret;
		}
		
		/// <summary>
		/// Columns may be empty when the grid was rebuilt from an Ajax request, so they are first
		/// restored from state. Without columns the pending updates stay unprocessed.
		/// </summary>
		protected virtual void processClientMods()
		{
			if (m_columns.Columns.Count == 0)
				if (State.State["columns"] is ColumnsEntity)
					m_columns = State.State["columns"] as ColumnsEntity;

			if (!m_processedAjaxUpdateData && m_clientBizObjMods != null && Columns.Columns.Count > 0)
			{
				ActiveBizProc bizproc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				IBizObjList sourceBizObjs = bizproc.BizProc.SourceBizObjs;

				AjaxSaveDataHandlerEventArgs args = 
					new AjaxSaveDataHandlerEventArgs(m_clientBizObjMods, Columns);

				// The pending text is cleared and the processed flag set before the loop, so a
				// failure part-way does not replay the same edits.
				m_clientBizObjMods = null;

				m_processedAjaxUpdateData = true;

				for (int rowNum = 0; rowNum < args.Count; rowNum++)
				{
					IRow row = args[rowNum];
					switch (row.UpdateAction)
					{
						case UpdateAction.Delete :
							bizproc.BizProc.deleteBizObj(row.RowKey);
							break;
						case UpdateAction.Change :
						{
							// Find the biz object that has been changed and update it
							object key = sourceBizObjs.objectType.convertValueToKeyType(row.RowKey.ToString());
							// The client's row key string is converted to the key type before
							// searching the source list, then the target list is tried.
							IBizObj bo = sourceBizObjs.search(sourceBizObjs.objectType.KeyFieldNames, key);
							if (bo == null) //if was not in the source then look in the target
								bo = bizproc.BizProc.getBizObj(row.RowKey);

							// A change for a key unknown in both places becomes a new object
							// carrying that key.
							if (bo == null)
							{
								bo = bizproc.BizProc.createNewBizObj();
								bo.put(bo.type.KeyFieldNames, key);
							}

							if (bo != null)
							{
								// Clearing dirty flags first makes isDirty below mean "already set
								// in this loop". With duplicate column names, the first one wins.
								bo.clearDirtyFlags();
								foreach (Pelvoto.Column column in Columns.Columns)
								{
									// Only data-bearing columns whose string forms differ are
									// written. For example, a stored 5 and a client "5" compare
									// equal and are skipped.
									if (column.getContributesToData() && !bo.isDirty(column.Name) &&
										(string.Compare(covertToString(bo.get(column.Name)), covertToString(row[column.Name])) != 0))
										bo.put(column.Name, row[column.Name]);
								}
								bizproc.BizProc.updateBizObj(bo);
							}

							break;
						}
						case UpdateAction.Add :
						{
							// New rows get no key from the client row; only contributing columns
							// that differ from the new object's defaults are copied.
							IBizObj bo = bizproc.BizProc.createNewBizObj();
							foreach (Pelvoto.Column column in Columns.Columns)
							{
								if (column.getContributesToData() && !bo.isDirty(column.Name) &&
									(string.Compare(covertToString(bo.get(column.Name)), covertToString(row[column.Name])) != 0))
									bo.put(column.Name, row[column.Name]);
							}
							bizproc.BizProc.updateBizObj(bo);
							break;
						}
					}
				}

				m_clientBizObjMods = null;
			}
		}


		/// <summary>
		/// Maps null to "" so a null field and an empty client cell compare as equal.
		/// </summary>
		protected string covertToString(object val)
		{
			return val == null ? "" : val.ToString();
		}
	}
}
