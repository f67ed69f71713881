/*
 * Base for a grid that shows a bizobj list with one selected row editable; subclasses supply each
 * column's handling as reflected SaveVal and SetupEditor methods invoked on this control. A row
 * click or keyboard move posts back with the grid ID as target and a row id as argument.
 * showBizObjs then saves the previously editable row from the form, stores the new selection in
 * ViewState, and builds the controls. During rendering, processBizObjs emits one block per bizobj
 * and sets up its editors, while getRowId and getRowStyle are called in order and advance shared
 * row and cell counters.
 */
using System;
using Swaf.BizObj;
using Swaf.Container;

using Swaf.Gui.AspNet2;
using System.Reflection;
using Swaf.Security;
using Swaf.BGuid;
using System.Diagnostics;
using System.Web.UI;

using Swaf.Gui;
using System.Web.UI.WebControls;

namespace Alronia.Gui.AspNet {
  public abstract class GridBizObjDisplay : Swaf.Gui.AspNet2.UserControl, IPostBackEventHandler
  {
    #region Fields
    #region Member Fields
    /// <summary>
    /// Advanced by getRowId and getRowStyle and never reset in this class.
    /// </summary>
    protected int m_currentRowIndex = 0;
    protected int m_currentCellIndex = 0;
    /// <summary>
    /// Selected row id in hyphen-free form; null when no row is selected.
    /// </summary>
    protected string m_selectedRowId = null;
    protected IBizObjList m_bizobjs = null;
    protected Privileges m_editPrivilege = Privileges.Delete;
    protected int m_rowsPerBizObj = 1;
    protected int m_cellsPerBizObj = 4;
    protected string m_betweenBizObjRowStyle = "border-bottom: 2px solid black";
    protected string m_innerCellStyle =
      "border-bottom: 1px solid gray; border-right: 1px solid gray";
    protected string m_outerCellStyle = "border-bottom: 1px solid gray";
    /// <summary>
    /// Compared in checkMoveRow with the first five characters of an input's name after its last $.
    /// </summary>
    protected string m_firstFieldName = "start";
    protected string m_lastFieldName = "notes";
    protected GridBizObjDisplay()
    {
    }
    #endregion
    #region Static Fields
    protected static string s_emptyRowText = "&nbsp;";
    #endregion
    #region Subclasses
    /// <summary>
    /// SaveVal methods are invoked with (bizobj, posted string) and SetupEditor methods with (row
    /// id, bizobj, readOnly).
    /// </summary>
    protected class FieldInfo
    {
      public string BizObjFieldName;
      public MethodInfo SetupEditor;
      public MethodInfo SaveVal;
      public MethodInfo DisplayVal;
      public FieldInfo(string bizobjFieldName, MethodInfo setupEditor,
                       MethodInfo saveVal, MethodInfo displayVal)
      {
        BizObjFieldName = bizobjFieldName;
        SetupEditor = setupEditor;
        SaveVal = saveVal;
        DisplayVal = displayVal;
      }
    }
    #endregion
    #endregion
    #region Protected Members
    protected abstract FieldInfo[] Fields { get; }
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      registerClientScript();
    }
    #endregion
    #region Public Properties
    public Privileges EditPrivilege
    {
      get { return m_editPrivilege; }
      set { m_editPrivilege = value;}
    }
    #endregion

    #region Protected Functions
    protected virtual void bizobjAdded(IBizObj newBizObj)
    {
    }
    protected virtual void bizobjUpdated(IBizObj updatedBizObj)
    {
    }
    protected virtual void bizobjSelected(IBizObj selBizObj)
    {
    }
    /// <summary>
    /// Requires Edit privilege. An id not found in the list becomes a new bizobj with a fresh Guid
    /// and cleared dirty flags when Add is held, so afterwards only the SaveVal calls can make it
    /// dirty.
    /// </summary>
    protected void updateBizObj(string id)
    {
      if(m_bizobjs == null)
        return;
      IBizObj upd = findInBizObjList(id);

      if (m_editPrivilege >= Privileges.Edit)
      {
        if (upd == null)
        {
          if(m_editPrivilege >= Privileges.Add)
          {
            upd = m_bizobjs.insertNew();
            upd.put("id", new Swaf.BGuid.Guid());
            upd.clearDirtyFlags();
          }
          else // should never happen
          {
            // Without Add privilege, an unknown id saves nothing.
            Debug.Assert(true, "An id was selected that is not present in the given bizobjlist when the user doesn't have add privileges.");
            return;
          }
        }
        
        object[] cArgs = new object[] { upd, null };
        foreach(GridBizObjDisplay.FieldInfo field in Fields)
        {
          cArgs[1] = findFormFor(field.BizObjFieldName);
          field.SaveVal.Invoke(this, cArgs);
        }
        // A new bizobj that picked up values fires bizobjAdded once and is then marked not new, so
        // later saves go through bizobjUpdated.
        if(upd.isNew && upd.isDirty())
        {
          bizobjAdded(upd);
          upd.isNew = false;
        }
        else if(upd.isDirty())
          bizobjUpdated(upd);
      } // end for if(privs...update)
    }

    /// <summary>
    /// Ids are key values with hyphens removed, so key 12-34 matches id 1234; returns null when the
    /// list is null or nothing matches.
    /// </summary>
    protected IBizObj findInBizObjList(string id)
    {
      IBizObj upd = null;
      if(m_bizobjs != null)
        foreach(IBizObj cur in m_bizobjs)
          if(((cur.KeyValue))
                   .ToString().Replace("-", "") == id)
          {
            upd = cur;
            break;
          }
      return upd;
    }

    /// <summary>
    /// Matches by prefix in the form's key order and returns the first hit, or "" when nothing
    /// matches.
    /// </summary>
    protected string findFormFor(string name)
    {
      string val;
      string[] keys = Page.Request.Form.AllKeys;
      for(int i = 0; i < keys.Length; i++)
      {
        val = keys[i];
        if(val.StartsWith(UniqueID + "$" + name))
          return Page.Request.Form[val];
      }
      return "";
    }
    #endregion
    #region IGeneratingBizObjDataDisplay Members and Support

    protected void showBizObjs(IBusinessProcess bizproc, IBizObjList bizobjs)
    {
      m_bizobjs = bizobjs;

      // Only postbacks aimed at this grid's ID change the selection; all others keep the row id
      // held in ViewState["CID"].
      if (Page.Request.Form["__EVENTTARGET"] == ID)
      {
        // Saves the row that was editable before switching to the newly posted one.
        string id = ViewState["CID"] as string;
        if (id != null && m_editPrivilege >= Privileges.Edit)
          updateBizObj(id);

        m_selectedRowId = Page.Request.Form["__EVENTARGUMENT"];
        ViewState["CID"] = m_selectedRowId;
      }
      else
        m_selectedRowId = ViewState["CID"] as string;

      // A posted id that matches no bizobj, such as 'new' from the client script, clears the
      // selection, so processBizObjs makes the blank new row editable.
      if (m_selectedRowId != null)
      {
        IBizObj selBizObj = findInBizObjList(m_selectedRowId);
        if (selBizObj == null)
          m_selectedRowId = null;
        else
          bizobjSelected(selBizObj);
      }

      createControls();
    }

    public int NumRowsPerBizObj
    {
      get { return m_rowsPerBizObj; }
      // Any value of 2 or more becomes 2 and anything else becomes 1; for example, 5 gives 2 and 0
      // gives 1.
      set { if(value >= 2) m_rowsPerBizObj = 2; else m_rowsPerBizObj = 1; }
    }

    public void processNumRows(HtmlBlockInfo info)
    {
      info.Context["numRows"] = m_rowsPerBizObj;
      info.generateBlock("");
    }

    public void processBizObjs(HtmlBlockInfo info)
    {
      if(m_bizobjs != null)
      {
        // Appends at most one blank new row, and only when Add is held and the list is empty or
        // its last item is not already new.
        if (m_editPrivilege >= Privileges.Add && ((m_bizobjs.numElements == 0) ||
            !m_bizobjs[m_bizobjs.Count - 1].isNew))
        {
          IBizObj newobj = m_bizobjs.insertNew();
          newobj.put("id", new Swaf.BGuid.Guid());
          newobj.clearDirtyFlags();
        }

        bool readOnly = true;
        if (m_bizobjs != null)
          foreach (IBizObj elem in m_bizobjs)
          {
            string id = (((elem.get("id"))).ToString().Replace("-",""));
            // With no selection, a new row is editable and its id goes into ViewState so the next
            // postback saves it; any other row is editable only with Edit privilege and only when
            // it is the selected one.
            if (elem.isNew && m_selectedRowId == null)
            {
              ViewState["CID"] = id;
              readOnly = false;
            }
            else
              readOnly = (m_editPrivilege < Privileges.Edit ||
                         (id != m_selectedRowId));
            info.Context["readOnly"] = readOnly;
            info.generateBlock(id);
            setupControlValues(elem, id, readOnly);
          }
      }
    }

    public string getRowId()
    {
      // Each call moves to the next table row; with two rows per bizobj, the call with index 2
      // maps to bizobj 1. Past the end of the list it returns "", and the list must not be null.
      int rowIndex = m_currentRowIndex++;
      int bizIdx = rowIndex / m_rowsPerBizObj;

      if (bizIdx < m_bizobjs.Count)
        return ((((IBizObj)m_bizobjs[bizIdx]).get("id")))
                        .ToString().Replace("-","");
      else
        return "";
    }

    public string getRowStyle()
    {
      // Styles follow the row of the latest getRowId call, so getRowId must run before that row's
      // cells.
      int cellIndex = m_currentCellIndex++;
      int cellInGroup = cellIndex % m_cellsPerBizObj;
      int rowIndex = m_currentRowIndex - 1;
      // With two rows, the second row gets the between-bizobj border and cell 2 of the first row
      // gets the outer style. With one row, only the last cell does: for example, cell index 7
      // gives 7 % 4 = 3, the outer style.
      if (m_rowsPerBizObj == 2)
      {

        int rowInGroup = rowIndex % m_rowsPerBizObj;
        if (rowInGroup  % m_rowsPerBizObj != 0)
          return m_betweenBizObjRowStyle;
        else
          return (cellInGroup != 2) ? m_innerCellStyle : m_outerCellStyle;
      }
      else
      {
        return ((cellInGroup != (m_cellsPerBizObj - 1)) ?
                 m_innerCellStyle : m_outerCellStyle);
      }

    }
    #endregion
    #region Utility Functions

    protected string getFieldValue(IBizObj obj, string name, string defaultVal)
    {
      object val = (obj.get(name));
      if (val != null)
      {
        string s = val.ToString();
        // A null value and an empty string both yield defaultVal.
        return s == "" ? defaultVal : s;
      }
      return defaultVal;
    }
    protected void setupControlValues(IBizObj obj, string id, bool readOnly)
    {
      object[] cArgs = new object[] { id, obj, readOnly };

      foreach(FieldInfo field in Fields)
        field.SetupEditor.Invoke(this, cArgs);
    }

    protected virtual string setupTextForReadOnly(string txt, bool readOnly)
    {
      if(readOnly && ((txt == null) || (txt == "")))
        txt = s_emptyRowText;
      return txt;
    }

    #endregion
    #region Register Client Script
    protected void registerClientScript()
    {
      // Each grid notes its ID under the client id of its div, so a row posts back to the grid it
      // is in. The functions are registered once under one fixed key, so when several grids are on
      // a page only the first one's field names get into the script.
      Page.ClientScript.RegisterClientScriptBlock(typeof(string), "GridTimeEntriesDisplay:" + ClientID,
        "var gridIds = window.gridIds || {}; gridIds['" + ClientID + "'] = '" + ID + "';", true);
      if (!Page.ClientScript.IsClientScriptBlockRegistered(typeof(string),
                                                     "GridTimeEntriesDisplay"))
      {
        // The returned reference is not used; the call makes ASP.NET emit the __doPostBack
        // function that this script calls.
        string postBackRef = Page.GetPostBackEventReference(this, "");
        // checkMoveRow posts the next row on Tab in the last field or Down in the first field, or
        // posts 'new' when there is no next row. It posts the previous row on Shift+Tab or Up in
        // the field named start.
        Page.ClientScript.RegisterClientScriptBlock(typeof(string),
          "GridTimeEntriesDisplay"
           ,
@"
function rowSel(event)
{
  var currentTarget = event.currentTarget;
  if(currentTarget == null)
    currentTarget = event.srcElement;
//alert(event);
  __doPostBack(gridOf(currentTarget), findTR(currentTarget).id);
}

function editSel(rowId)
{
}

function gridOf(el)
{
  while(gridIds[el.id] == null)
    el = el.parentNode;
  return gridIds[el.id];
}

function findTR(startEl)
{
  var parent = startEl;
  while(parent.tagName != 'TR' && parent != null)
{
    parent = parent.parentNode;
//    if(parent != null)
//alert(parent.tagName);
}
  if(parent != null && parent.tagName == 'TR')
	return parent;
  return null;
}

function findPrevTR(curTr)
{
    curTr = curTr.previousSibling;
    while(curTr != null)
        if(curTr.tagName == 'TR')
            return curTr;
        else
            curTr = curTr.previousSibling;
    return curTr;
}

function findNextTR(curTr)
{
    curTr = curTr.nextSibling;
    while(curTr != null)
        if(curTr.tagName == 'TR')
            return curTr;
        else
            curTr = curTr.nextSibling;
    return curTr;
}

function checkMoveRow(event)
{
  var currentTarget = event.currentTarget;
  if(currentTarget == null)
    currentTarget = event.srcElement;
  var srcId = currentTarget.name;//event.srcElement.name;
  var piece = srcId.substr(srcId.lastIndexOf('$')+1, 5);
  //alert(srcId + ' : ' + piece + ' : ' + event.keyCode + ' : ' + srcId.lastIndexOf('$'));
  if((piece == '" + m_lastFieldName + @"' && event.keyCode == 9) ||
     (piece == '" + m_firstFieldName + @"' && event.keyCode == 40))
  {
    var parent = findTR(currentTarget);
    //alert('a');
    if(parent != null)
    {
    //alert('b');
      //event.returnValue = false;
      var nEl = findNextTR(parent);
      if(nEl != null)
        __doPostBack(gridOf(currentTarget), nEl.id);
      else
		__doPostBack(gridOf(currentTarget), 'new');
    }
  }
  if(piece == 'start' && ((event.keyCode == 9 && event.shiftKey == true) || event.keyCode == 38))
  {
    //alert('c');
    var parent = findTR(currentTarget);
    if(parent != null)
    {
        var prEl = findPrevTR(parent);
       // alert(prEl);
      if(prEl != null)
      {
        //event.returnValue = false;
        //alert(prEl.id + ':' + prEl.tagName);
        __doPostBack(gridOf(currentTarget), prEl.id);
      }
    }
  }
  
}
", true);
      }
    }
    #endregion

    /// <summary>
    /// Postbacks are read from the form fields in showBizObjs, and this handler has no body.
    /// </summary>
    public void RaisePostBackEvent(string eventArgument)
    {
    }
  }
}
