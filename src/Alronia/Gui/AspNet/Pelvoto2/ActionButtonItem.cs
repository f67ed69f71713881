/*
 * Holds a button's comma-separated action list in the page coordinator's per-widget offline state,
 * falling back to a field when the page has no coordinator. The first read of State creates and
 * registers that state, then derives parent biz-process ids from the list. setupStateFromActions
 * maps the first action's availability onto Enabled and Visible.
 */
using System;
using System.Web;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Logging;

namespace Alronia.Gui.AspNet.Pelvoto2
{
  public partial class ActionButtonItem : Pelvoto.ButtonItem, IActionTrigger
  {
    public string Actions
    {
      get
      {
        string actions = (string)State.State.get("actions");
        // A value stored in the offline state takes precedence over the field.
        return actions != null ? actions : m_bizprocActions;
      }
      set
      {
        m_bizprocActions = value;
        // Without a coordinator the value lives only in m_bizprocActions.
        if(BPC != null)
          State.State.put("actions", value);
      }
    }

    protected string m_actions;
    protected string m_bizprocActions;

    protected WidgetOfflineState State
    {
      get
      {
        WidgetOfflineState state = BPC.getWidgetOfflineState(WidgetId);
        if(state == null)
        {
          // The state is registered before setupParentBizProcs runs because that method reads
          // State again; the second lookup then finds this state instead of creating another.
          BPC.addWidgetOfflineState(state = new WidgetOfflineState(WidgetId, this.GetType().AssemblyQualifiedName));
          state.BizProcWidgetType = BizProcWidgetType;
          state.State.get("boolSwitch");
          setupParentBizProcs();
        }
        return state;
      }
    }

    protected void setupParentBizProcs()
    {
      if(m_bizprocActions != null)
      {
        // Clearing first keeps repeated setups from piling up duplicate ids.
        State.ParentBizProcIds.Clear();
        string[] plist = m_bizprocActions.Split(new char[] { ',' });
        foreach(string bizProc in plist)
        {
          string[] bpPerspPair = bizProc.Split(new char[] { '.' });
          // Each entry must be exactly "process.perspective": "Orders.list,Cart.view" yields
          // Orders and Cart, while "Orders" or "a.b.c" throws.
          if (bpPerspPair.Length == 2)
            State.ParentBizProcIds.Add(bpPerspPair[0]);
          else // Error
            throw new BaseException(string.Format("Invalid ActionButton.Actions property format: {0}", m_bizprocActions));
        }
      }
    }

    public BizProcCoordinator BPC
    {
      get
      {
        object page = Page;
        if (!(page is IPage))
          return null;

        return ((IPage)page).BPC;
      }
    }

    protected BizProcWidgetType m_procType = BizProcWidgetType.button;
    public string WidgetId { get { return ClientID; } }
    public string ParentBizProcIds { get { return Actions; } set { Actions = value; } }
    public BizProcWidgetType BizProcWidgetType { get { return m_procType; } set { m_procType = value; } }

    /// <summary>
    /// Shows or enables the item by the availability of its first action; without one it is hidden.
    /// </summary>
    public void setupStateFromActions()
    {
      if(BPC == null)
        return;
      System.Collections.Generic.List<IAction> actions = BPC.getBizProcActions(Actions);
      // With no actions, availability is none, so the item is hidden; disabled keeps it visible
      // but not enabled.
      ActionAvailability a = actions.Count > 0 ? actions[0].Availability : ActionAvailability.none;
      Enabled = a != ActionAvailability.disabled;
      Visible = a != ActionAvailability.none;
    }
  }
}
