/*
 * Extends a tree control as an Ajax widget tied to a parent business process. OnLoad emits client
 * script that turns a node selection into a bizObjSelected event on the parent bizproc's client
 * object. It also registers a client control that reloads the tree when the server reports a
 * refresh, and it points GetDataUrl at the live stream handler. On the server, setState classifies
 * an incoming event, getState sends the refresh flag back, and processAjaxEvent passes the
 * selected value to the bizproc's selectBizObj. The selection and data-source members of the
 * display interface return fixed values and ignore assignments.
 */
using System;
using Swaf.Container;
using Swaf.BizObj;
using System.Xml;
using Swaf.Gui;
using System.Web.UI;
using Swaf.Security;
using Pelvoto;
using System.Web;
using System.Reflection.Emit;
using Swaf.BGuid;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Ajax
{
	/// <summary>
	/// A Tree Control on a web page.
	/// </summary>
	public class Tree : Pelvoto.Tree, IBizObjListDisplay2, IAjaxClientControl	, IWidget
	{
        protected Privileges m_editPriv = Privileges.ReadOnly;
        protected string m_parentBizProcIds = null;
        protected bool m_ajaxEventOnRowSelect = true;
        protected bool m_mySelectEvent = false;
        protected bool m_eventNeedsRefresh = false;
        protected bool m_drivenByBizProc = true;

        protected bool m_isPartOfParentAjaxControl = false;
    
        /// <summary>
        /// Creates a new tree.
        /// </summary>
        public Tree()
        {
        }
        /// <summary>
        /// The control ID comes from the widget's state id, and WidgetId reports the ClientID that
        /// ASP.NET derives from it.
        /// </summary>
        public Tree(ActiveWidget widget) 
        {
            ID = widget.State.Id;
        }
        #region ASP.NET
        /// <summary>
        /// Writes the client script to the page
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
          base.OnLoad(e);
          // Defines a {ClientID}RowSel function that calls triggerEvent on the client object named
          // by ParentBizProcIds plus "BizProc", so ParentBizProcIds must be set before OnLoad.
          Page.ClientScript.RegisterClientScriptBlock(typeof(Tree),
            "PerGrid" + ClientID,
            string.Format(@"
function {1}RowSel(eventArgs) {{
	{0}BizProc.triggerEvent('{1}', 'bizObjSelected', eventArgs.targetId);
}}", ParentBizProcIds, ClientID), true);

          // When a setstate element carries a refresh attribute, the client reloads the parent of
          // the selected node, or the whole tree when nothing is selected or the node is
          // top-level. It reselects the same id once the data arrives.
          ClientEvents.Load += string.Format(@"
var cctl = new ClientControl(tree, 

function(stateEl){{ //setstate
	if (stateEl.getAttribute('refresh') != null){{
		var t = this.dhtmlObj;
		var sel = t.getSelected();
		sel = (sel.length > 0)?sel[0]:null;
		var el = (sel==null || sel.getParent()==null)?t:sel.getParent();
		sel = (sel==null)?null:sel.getId();
		t.onDataReady.subscribeOnce(function(){{
			debugger;
			el.render();
			sel = (sel==null)?[]:t.find('id', sel);
			if(sel.length > 0)
				t.setSelected(sel[0]);
		}});
		el.loadData();		
	}}
}},

function(stateEl){{//getstate

}});
cctl.id = '{1}';
{0}BizProc.addClientControl(cctl);
", ParentBizProcIds, ClientID);
          // Node selection only makes the server round trip when AjaxEventOnRowSelect is true.
          if (AjaxEventOnRowSelect)
            ClientEvents.Select = ClientID + "RowSel(eventArgs)";
          
          // Uses the first parent bizproc id in the offline state; the URL carries the page id as
          // pi and that bizproc's offline state id as bpi.
          ActiveBizProc abp = BPC.getActiveBizProc(
   State.ParentBizProcIds[0]);
    GetDataUrl = string.Format(s_ajaxUrl, BPC.PageState.PageId, abp.OfflineState.Id);
        }
        #endregion
        #region Properties
        protected static string s_ajaxUrl = "/BaseCode/PelvotoLiveStreamHandler.aspx?pi={0}&bpi={1}";
        protected Swaf.Gui.AspNet2.BizProcCoordinator BPC {
          get {
            // Null when the page is not an IPage, in which case State also returns null.
            return Page is IPage ? ((IPage)Page).BPC : null;
          }
        }

        /// <summary>
        /// Looks up the offline state by WidgetId and creates and registers one on first access.
        /// ParentBizProcIds is copied in only at creation, so it must be set before the first read.
        /// </summary>
        protected WidgetOfflineState State {
    get {
      WidgetOfflineState wos = (BPC == null) ? null : BPC.getWidgetOfflineState(WidgetId);
      if (wos == null && BPC != null)
      {
        BPC.addWidgetOfflineState(wos = new WidgetOfflineState(
          WidgetId, GetType().AssemblyQualifiedName));
        wos.setParentBizProcIds(m_parentBizProcIds);
        wos.BizProcWidgetType = BizProcWidgetType;
      }
      return wos;
    }
  }
        /// <summary>
        /// Whether this grid should call its bizproc's SelectBizObj method on the server when the grid row is selected.
        /// </summary>
        public bool AjaxEventOnRowSelect
        {
            get { return m_ajaxEventOnRowSelect; }
            set { m_ajaxEventOnRowSelect = value; }
        }

        public bool DrivenByBizProc
        {
            get { return m_drivenByBizProc; }
            set { m_drivenByBizProc = value; }
        }
        #region IBizObjListDisplay Members
  #region unimplimented interface members

        /// <summary>
        /// These return empty strings, and their setters discard the value.
        /// </summary>
        public string DataDetailBizRule { get { return ""; } set { } }

        public string DataSourceBizRule { get { return ""; } set { } }
        public string DataSourceBizRuleParam { get { return ""; } set { } }
  #endregion

        public event BizObjChanged BizObjAdded;

        public event BizObjChanged BizObjDeleted;

        public event BizObjSelectedInfo BizObjSelected;

        public event BizObjChanged BizObjUpdated;

        public Privileges EditPrivilege {
            get {
                return m_editPriv;
            }
            set {
                m_editPriv = value;
            }
        }

        /// <summary>
        /// Always reports -1; assigned values are discarded.
        /// </summary>
        public string MaxElements {
            get {
                return "-1";
            }
            set {
                
            }
        }

        /// <summary>
        /// Selection is not tracked here: the getter returns null and the setter discards its
        /// input.
        /// </summary>
        public IBizObj SelectedBizObj {
            get {
                return null;
            }
            set {
            }
        }

        public object SelectedBizObjKeyValue {
            get {
                return null;
            }
            set {
            }
        }

        public void getSelectedBizObjs(IBizObjList selected) {
        }

        public void refresh() {
        }

        public void setSelectedBizObjs(IBizObjList selected) {
        }

        public void showBizObjs(IBusinessProcess bizproc, IBizObjCursor list, bool inContextOfOwnSelect) {
        }

        public void updateBizObjs(IBizObjCursor cur) {
        }

        #endregion
        #region IBizProcSupport Members

        public Swaf.Gui.BizProcWidgetType BizProcWidgetType
        {
          get
          {
            return BizProcWidgetType.other;
          }
          set
          {
          }
        }

        public string ParentBizProcIds
        {
          get
          {
            return m_parentBizProcIds;
          }
          set
          {
            m_parentBizProcIds = value;
          }
        }

        #endregion

        #region IWidget Members
        public string WidgetId
        {
          get
          {
            return ClientID;
          }
        }

        public bool IsPartOfParentAjaxControl
        {
          get
          {
            return m_isPartOfParentAjaxControl;
          }
          set
          {
            m_isPartOfParentAjaxControl = value;
          }
        }
        #endregion

        public bool CreateOnLoad
        {
          set
          {
          }
        }

        #endregion

        #region IAjaxClientControl Members
        public void setState(XmlElement clientState)
        {
            ActiveBizProc ap = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

            string evtType = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();
            // Compares the event's bizProcId with the offline state id of the first parent
            // bizproc.
            bool thisIsPageToRefresh = 
                clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(
                ap.OfflineState.Id) == 0;

            // A bizobjselected event, in any letter case, aimed at this tree's own bizproc only
            // sets m_mySelectEvent; every other event marks the tree for refresh.
            if ((evtType.CompareTo("bizobjselected") == 0) && thisIsPageToRefresh)
                m_mySelectEvent = true;
            else
                m_eventNeedsRefresh = true;
        }

        public void getState(XmlElement clientState, string pageHtml)
        {
          // The refresh attribute makes the client setstate function reload the tree's data.
          if (m_eventNeedsRefresh)
            clientState.SetAttribute("refresh", "true");
        }

        public void processAjaxEvent(XmlElement eventInfo)
        {
          // The value is the node id sent by RowSel, passed to the first parent bizproc's
          // selectBizObj with this tree as the source.
          if (eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
          {
            string val = eventInfo.GetAttribute("value");
            ActiveBizProc abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
            abp.BizProc.selectBizObj(val, this);
          }
        }

        public bool NeedToGenerateHtmlWithServerControls
        {
            get { return false; }
        }

        #endregion
  }
}
