/*
 * Manages saved filter-and-sort entries of type FilterSortSaveInfo through the base
 * business-process rules, listing them by a group name read from the process state. The criteria
 * object being edited is kept in the offline state under "criteria": getCurrentBizObj reuses it,
 * or loads or creates one and stores it there, and clearFilterSortCriteria empties that slot. The
 * Save action sends the object to the add/update rule and then refreshes the list.
 */
using System.Web;
using Swaf;
using Swaf.Container;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;

namespace FilterSort.Gui
{
  public class FilterSortBizProc : BaseBusinessProcess
  {
    protected static string s_defaultGroupName = "DefaultGroup";

    public FilterSortBizProc(ActiveBizProc procState) : base(procState)
    {
    }

    protected override string BizObjTypeName 
    { 
      get { return "FilterSortSaveInfo"; } 
    }

    protected override void setupRuleNames()
    {
      m_deleteBizObjRule = "deleteFilterSortSave";
      m_getBizObjDetailsRule = "getFilterSortSaveDetails";
      m_getBizObjListRule = "getFilterSortSaves";
      m_updateBizObjRule = "addUpdateFilterSortSave";
    }

    protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
    {
      return new object[] {getGroupName()};
    }

    public override Privileges CurrentEditPrivilege
    {
      get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageUsers"); }
    }
    protected virtual string getGroupName()
    {
      string grpName = m_procState["groupName"] as string;
      // A missing or non-string groupName falls back to DefaultGroup, so entries saved without a
      // configured group share one list.
      if (grpName == null) grpName = s_defaultGroupName;
      return grpName;
    }

    protected string m_sessionId;
    protected string m_sessionGroupName;
    protected string m_groupName;

    protected override void setupActions()
    {
      Privileges currPriv = CurrentEditPrivilege;
      base.setupActions();
      // The third argument is true only when the numeric value of the current edit privilege is
      // greater than that of Edit.
      Actions.addAction(new GenericAction("Save", true, (int)currPriv > (int)Privileges.Edit, this, new ActionParamTrigger(updateBizObj)));
    }

    public override void updateActionState()
    {
      base.updateActionState();
      ((GenericAction)Actions["Save"]).Enabled = m_currentBizObj != null;
      ((GenericAction)Actions["ClearFilterSort"]).Enabled = true;
    }

    public void updateBizObj(object obj)
    {
      // The update rule name is set again here so that the add/update rule is always the one used
      // for this save.
      m_updateBizObjRule = "addUpdateFilterSortSave";
      base.updateBizObj((IBizObj)obj);
      refreshData();
    }

    protected override void getCurrentBizObj()
    {
      // Because the assignment sits inside the condition, a stored criteria object is used as is,
      // and base loading runs only when the slot is empty.
      if ((m_currentBizObj = m_procState.OfflineState.State["criteria"] as IBizObj) == null)
      {
        base.getCurrentBizObj();
        if (m_currentBizObj == null)
        {
          m_currentBizObj = createNewBizObj();
        }
        m_procState.OfflineState.State.put("criteria", m_currentBizObj);
      }
    }

    public override void clearFilterSortCriteria()
    {
      m_procState.OfflineState.State.put("criteria", null);
    }

  }
}
