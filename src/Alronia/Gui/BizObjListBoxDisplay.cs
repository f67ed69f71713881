/*
 * Web control that shows a biz object list in a ListBox, one item per object, with the object's
 * key as the item value. The chosen item comes from the posted form value under the control's
 * UniqueID, unless a selected object is already stored. Changing the selection triggers a
 * postback. During PreRender the control raises BizObjSelected, but only when the selected key
 * differs from the one last saved in view state.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Security;

namespace Alronia.Gui
{
/// <summary>
/// BizObjListBoxDisplay.
/// </summary>
[ToolboxData("<{0}:BizObjListBoxDisplay runat=server></{0}:BizObjListBoxDisplay>")]
public class BizObjListBoxDisplay : System.Web.UI.WebControls.WebControl, IBizObjListDisplay
{
	public BizObjListBoxDisplay()
	{
		Load += new System.EventHandler(BizObjListBoxDisplay_Load);
		PreRender += new System.EventHandler(BizObjListBoxDisplay_PreRender);

		m_listBox = new System.Web.UI.WebControls.ListBox();
	}

	protected int m_maxElements = -1;

	protected System.Web.UI.WebControls.ListBox m_listBox;
	protected Swaf.BizObj.IBizObjList m_list;
	protected Swaf.BizObj.IBizObj m_selectedBizObj;
	protected string m_fldName;
	protected bool m_fireEvent = false;
	protected string m_parentIds;
	public string ParentBizProcIds
	{
		get{return m_parentIds;}
		set{m_parentIds = value;}
	}
	protected Swaf.Gui.BizProcWidgetType m_procWidgetType = BizProcWidgetType.other;
	public Swaf.Gui.BizProcWidgetType BizProcWidgetType
	{
		get{return m_procWidgetType;}
		set{m_procWidgetType = value;}
	}
	protected bool m_drivenByBizProc = true;
	public bool DrivenByBizProc
	{
		get{return m_drivenByBizProc;}
		set{m_drivenByBizProc = value;}
	}

	private void BizObjListBoxDisplay_Load(object sender, EventArgs e)
	{
		// Using UniqueID as the list box ID makes the posted selection come back under this
		// control's UniqueID, where the properties below read it.
		m_listBox.ID = UniqueID;
		// View state is off, so the items exist only when showBizObjs rebuilds them on each
		// request.
		m_listBox.EnableViewState = false;
		// The postback is deferred with setTimeout and names this control as the event target.
		m_listBox.Attributes.Add("onchange", "javascript:setTimeout('__doPostBack(\\'"+ UniqueID +"\\',\\'\\')',0)");
	}

	private void BizObjListBoxDisplay_PreRender(object sender, EventArgs e)
	{
		// The event fires late, in PreRender, after showBizObjs has decided whether the selection
		// changed.
		if(m_fireEvent && BizObjSelected != null)
			BizObjSelected(this, m_selectedBizObj, ""); 
	}

	private void UserListDisplay_SelectedIndexChanged(object sender, System.EventArgs e)
	{
		BizObjSelected(this, SelectedBizObj, ""); 
	}

	protected override void Render(HtmlTextWriter writer)
	{
		m_listBox.RenderControl(writer);
	}
	#region IBizObjListDisplay inteface
	public void showBizObjs(IBusinessProcess bizproc, IBizObjCursor list, Boolean inContextOfOwnSelect)
	{
		m_list = list.Source;

		// The posted value is the default match, but a stored selected object takes precedence.
		String comparableVal = Page.Request.Form[UniqueID];

		if(m_selectedBizObj != null)
			comparableVal = m_selectedBizObj.KeyValue.ToString();

		if(m_list != null)
		{
			m_listBox.Items.Clear();
			while(!list.eof)
			{
				Swaf.BizObj.IBizObj obj = list.currentElement;
				list.moveNext();
				ListItem item = new ListItem();
				item.Text = obj[m_fldName].ToString();
				item.Value = obj.KeyValue.ToString();
				if(item.Value == comparableVal)
				{
					item.Selected = true;
					m_selectedBizObj = obj;
					// The saved key in "sid" stops repeat events. A post of "7" after "5" fires
					// once and saves "7"; posting "7" again fires nothing.
					if(comparableVal == null || !comparableVal.Equals(ViewState["sid"]))
					{
						m_fireEvent = true;
						ViewState["sid"] = comparableVal;
					}
				}
				m_listBox.Items.Add(item);
			}
		}
	}
	public void addBizObj(Swaf.BizObj.IBizObj bizObj)
	{
		if(bizObj != null)
		{
			ListItem li = new ListItem();
			// Items added here take their value from the "id" field, and setSelectedObj matches on
			// that same field.
			li.Value = bizObj["id"].ToString();
			li.Text = bizObj[m_fldName].ToString();
			m_listBox.Items.Add(li);
			setSelectedObj(bizObj);
		}
	}
	public void removeBizObj(Swaf.BizObj.IBizObj bizObj)
	{}

	public IBizObj SelectedBizObj
	{
		get
		{
			if(m_selectedBizObj == null)
			{
				String val = Page.Request.Form[UniqueID];
				// Without a stored object, the posted key is converted and looked up in the
				// current list; with no list or an empty post the result is null.
				if(m_list != null && val != null && val.Length != 0)
					return m_list.search(m_list.objectType.KeyFieldNames, SelectedBizObjKeyValue);
				else return null;
			}
			else return m_selectedBizObj;
		}
		set
		{
			setSelectedObj(value);
		}
	}
	public object SelectedBizObjKeyValue
	{
		get
		{
			String val = Page.Request.Form[UniqueID];
			// An empty post is treated as no selection.
			if(val == "")
				val = null;

			if(m_list == null || val == null)
				return val;
			// With a list present, the posted string is converted to the list's key type;
			// otherwise it is returned unconverted.
			return m_list.objectType.convertValueToKeyType(val);
		}
		set
		{}
	}


	public void getSelectedBizObjs(Swaf.BizObj.IBizObjList selected)
	{}
	public void setSelectedBizObjs(Swaf.BizObj.IBizObjList selected)
	{}

	public virtual void updateBizObjs(Swaf.BizObj.IBizObjCursor cur)
	{}
	public virtual void refresh()
	{}
	#endregion

	#region Events
	public event BizObjSelectedInfo BizObjSelected;
	public event BizObjChanged BizObjUpdated;
	public event BizObjChanged BizObjDeleted;
	public event BizObjChanged BizObjAdded;
	#endregion
	#region protected members

	protected void setSelectedObj(Swaf.BizObj.IBizObj obj)
	{
		// Selection happens only when a display field name is set. The first item whose value
		// equals the object's "id" is selected, and its text is refreshed.
		if(m_fldName != null && m_fldName.Length > 0)
		{
			for(int i = 0; i < m_listBox.Items.Count; i++)
			{
				if(m_listBox.Items[i].Value == obj["id"].ToString())
				{
					m_listBox.SelectedIndex = i;
					m_listBox.SelectedItem.Text = obj[m_fldName].ToString();
					return;
				}
			}
		}
	}
	#endregion

	#region Properties
	public Privileges EditPrivilege
	{
		get { return Privileges.Edit; }
		set {}
	}

	public string WidgetId
	{
		get { return UniqueID; }
	}
	public string MaxElements
	{
		get
		{
			return m_maxElements.ToString();
		}
		set
		{
			// The value is parsed as an integer, so non-numeric text throws a FormatException; the
			// default -1 reads back as "-1".
			m_maxElements = Int32.Parse(value);
		}
	}
	#endregion
}
}
