/*
 * Manages the business procedures and widgets of one ASP.NET page. It keeps registries of live
 * ActiveBizProc and ActiveWidget objects and creates each one, when first asked for, from the
 * offline state held in the page's ViewOfflineState. It turns action strings such as
 * "proc.action(param)" into IAction objects and looks up host values in overrides first, then in
 * the page request. The messenger lives in session data and is emptied when a coordinator is
 * built. The #define makes the Debug.Assert calls in this file run.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.Container;

namespace Swaf.Gui.AspNet2
{
//########################################################################################################
//########################################################################################################
/// <summary>
/// Orchestration class for a web browser application that 
/// - associates business procedures with browser-side widgets
/// - processes trigger-event-based action requests 
/// </summary>
public class BizProcCoordinator : IBizProcCoordinator, IDisposable
{
    protected System.Web.UI.Page m_page;
    /// <summary>
    /// Holds the WidgetStates and BizProcStates dictionaries that live objects are built from; the
    /// add and remove methods change these dictionaries directly.
    /// </summary>
    protected ViewOfflineState m_pageState;

    // Business procedures objects can register for global events, so keep track of scope
    protected List<IBizProcCoordinator> m_globalBPCs = new List<IBizProcCoordinator>();

    /// <summary>
    /// Keyed by biz proc id and filled by getActiveBizProc, so repeated lookups of one id return
    /// the same instance.
    /// </summary>
    protected Dictionary<string, ActiveBizProc> m_activeBizProcs = new Dictionary<string, ActiveBizProc>();
    protected Dictionary<string, ActiveWidget> m_activeWidgets = new Dictionary<string, ActiveWidget>();
    /// <summary>
    /// Stays null until the first override is added; getDataValueFromHostEnvironment tests it for
    /// null directly so that a read never creates it.
    /// </summary>
    protected Dictionary<string, string> m_pageVariableOverrides = null;
    protected IMessanger m_messanger;

    public BizProcCoordinator(System.Web.UI.Page page, ViewOfflineState pageState)
    {
        m_page = page;
        m_pageState = pageState;
        // The Messenger getter fetches or creates the session messenger before it is cleared, so
        // each new coordinator starts with no pending messages.
        Messenger.clearAll();
        m_globalBPCs.Add(this);       //put only this manager/coordinator in list for System App sibling lookup
    }

    public void Dispose () 
    {
    }

    //####################################################################
    public bool IsMasterBPC
    {
        get {return true;}
    }
    public IBasicView HostView
    {
        get {return m_page as IBasicView;}
    }
    public ViewOfflineState PageState
    {
        get { return m_pageState; }
    }
    public List<IBizProcCoordinator> GlobalBPCList
    {
        get { return m_globalBPCs; }
    }
    public virtual IMessanger Messenger
    {
        get
        {
            // The session is read on every access, so this field always reflects the current
            // session entry; when the entry is missing, a new AspNetMessanger is stored so that
            // later calls in the same session share it.
            m_messanger = Swaf.Application.currentApp.sessionData["Messanger"] as IMessanger;
            if (m_messanger == null)
                Swaf.Application.currentApp.sessionData["Messanger"] = m_messanger = new AspNetMessanger();
            return m_messanger;
        }
    }

    //###########################################################
    public void clearAllBizProcData (IBusinessProcess exceptThis)
    {
        // Only procs already in the active registry are cleared; exceptThis is compared by
        // reference.
        foreach (ActiveBizProc item in ActiveBizProcs.Values) {
            if (item.BizProc != exceptThis)
                item.BizProc.clearRetrievedData ();
        }
    }

	//####################################################################
    /// <summary>
    /// Looks for an already created active biz proc without creating one.
    /// </summary>
    public ActiveBizProc getActiveBizProcIfAlreadyCreated (string bizProcId)
    {
        ActiveBizProc activeProc = null;
        m_activeBizProcs.TryGetValue (bizProcId, out activeProc);
        return activeProc;
    }

    public ActiveBizProc getActiveBizProc (string bizProcId)
    {
        return getActiveBizProc (bizProcId, true);
    }

    /// <summary>
    /// Returns the active biz proc whose id is given, creating it from its offline state
    /// when needed; returns null if no such state exists.
    /// </summary>
    /// <returns></returns>
    public ActiveBizProc getActiveBizProc (string bizProcId, bool searchGlobalBpcList)
    {
        ActiveBizProc activeProc = null;
        // On a miss the proc is built and registered. When no offline state exists, null is
        // returned and nothing is cached, so a later addBizProcOfflineState makes the id
        // resolvable.
        if (!m_activeBizProcs.TryGetValue (bizProcId, out activeProc)) {
            // if not in our registry, get state and create:
            BizProcOfflineState bizState = getBizProcOfflineState (bizProcId);
            if (bizState != null)
                m_activeBizProcs.Add (bizProcId, activeProc = new ActiveBizProc (this, bizState));
        }
        return activeProc;
    }

	//####################################################################
    public ActiveWidget getActiveWidget (string widgetId)
    {
        ActiveWidget activeWidget = null;
        if (!m_activeWidgets.TryGetValue (widgetId, out activeWidget)) {
            // if not in registry, get state and create:
            WidgetOfflineState widgetState = getWidgetOfflineState (widgetId);
            if (widgetState != null) {
                // When there is no page, or the page's type name ends with either suffix, null is
                // returned even though offline state exists, and the lookup is repeated on every
                // call.
                if (m_page != null && !m_page.GetType().Name.EndsWith("child_aspx")
                        && !m_page.GetType().Name.EndsWith("childpopup_aspx")) 
                {
                    // The widget is registered before completeSetup runs, so it is already in the
                    // registry while setup runs and remains there if setup throws.
                    m_activeWidgets[widgetId] = activeWidget = new ActiveWidget ();
                    activeWidget.completeSetup (this, widgetState);
                }
            }
        }
        return activeWidget;
    }
    // 
    public void defineActiveWidget (ActiveWidget widget)
    {
        // Replaces any widget already registered under the same id.
        m_activeWidgets [widget.Widget.WidgetId] = widget;
    }

    //#####################################################################
    public WidgetOfflineState getWidgetOfflineState (string widgetId)
    {
        WidgetOfflineState state = null;
        m_pageState.WidgetStates.TryGetValue (widgetId, out state);
        return state;
	}
    //#####################################################################
    public WidgetOfflineState addWidgetOfflineState (WidgetOfflineState state)
    {
        // Dictionary.Add throws on a duplicate Id, so each widget state can be added only once.
        m_pageState.WidgetStates.Add (state.Id, state);
        return state;
    }

    protected Dictionary<string, string> PageVariableOverrides
    {
        get { return m_pageVariableOverrides ?? (m_pageVariableOverrides = new Dictionary<string, string>()); }
    }
    public void AddRequestValueOverride (string keyName, string value)
    {
        PageVariableOverrides[keyName] = value;
    }

    //#####################################################################
    // search host enviornment for config data that is not stored on bp or bean
    public object getDataValueFromHostEnvironment (string dataId, ActiveBizProc bizProc)
    {
        // Example: proc id "cust" with dataId "Name" gives "custName"; with no proc, the name is
        // just "Name".
        string pageVarName = (bizProc == null ? "" : bizProc.OfflineState.Id) + dataId;

        object value = null;
        if (m_pageVariableOverrides != null && m_pageVariableOverrides.ContainsKey (pageVarName))
            value = m_pageVariableOverrides [pageVarName];
        else {
            // The Request indexer searches the query string, form, cookies and server variables in
            // turn; any exception is swallowed and leaves value null.
            try	{ value = m_page.Request [pageVarName]; }
                    catch {}
            // For a dataId that starts with '_', such as "_id", Request["id"] replaces the earlier
            // result even when that result was not null. An empty dataId throws on the index,
            // which is caught, and the earlier value is kept.
            try { if (dataId[0] == '_') value = m_page.Request [dataId.Substring (1)]; }
                    catch {}
        }
        return value;
    }

    //####################################################################
    public BizProcOfflineState getBizProcOfflineState (string bizProcId)
    {
        BizProcOfflineState state = null;
        m_pageState.BizProcStates.TryGetValue (bizProcId, out state);
        return state;
    }
    //####################################################################
    public BizProcOfflineState addBizProcOfflineState (BizProcOfflineState state)
    {
        Debug.Assert (state != null);
        // Add throws if a state with the same Id is already present.
        m_pageState.BizProcStates.Add (state.Id, state);
        return state;
    }
	//
    public void removeActiveBizProc (string bizProcId)
    {
        if (m_activeBizProcs.ContainsKey (bizProcId))
            m_activeBizProcs.Remove (bizProcId);
    }
	//
    public void removeBizProcOfflineState (string bizProcId)
    {
        // Only the offline state is removed; an active proc already built for this id stays in
        // m_activeBizProcs.
        m_pageState.BizProcStates.Remove (bizProcId);
    }

    //#####################################################################
    public IAction getBizProcAction (string actionId, ref object p, bool isTriggerEvent)
    {
        IAction action = null;
        // Example: "cust.save(42)" gives group 1 "cust", group 2 "save" and group 4 "42"; with
        // "cust.save", group 4 is empty and p stays null. The pattern is not anchored, so the
        // first match anywhere in the string is used.
        Match m = s_actionRegex.Match (actionId);
        p = null;

        if (m.Success)
        {
            // Trigger events may build the proc from offline state; other callers only reach procs
            // that are already active.
            ActiveBizProc activeProc = isTriggerEvent
                ? getActiveBizProc(m.Groups[1].Value)
                : getActiveBizProcIfAlreadyCreated(m.Groups[1].Value);

            if (activeProc != null)
                action = activeProc.BizProc.Actions[m.Groups[2].Value];

            // p is set only when a non-empty parameter appeared inside the parentheses.
            if (m.Groups.Count > 4 && !Swaf.Cmn.IsEmpty (m.Groups[4].Value))
                p = m.Groups[4].Value;
        }
        return action;
    }

    public List<IAction> getBizProcActions (string actionIds, bool isTriggerEvent = false)
    {
        List<IAction> action_list = new List<IAction>();
        if (actionIds != null)
        {
            // Example: "a.x,b.y(1)" yields up to two actions, and ids that do not resolve are
            // skipped. The p filled by each call is overwritten and not returned, and because the
            // split is on commas, a parameter cannot contain one.
            string [] items = actionIds.Split (',');
            object p = null;
            foreach (string actionId in items)
            {
                IAction action = getBizProcAction (actionId, ref p, isTriggerEvent);
                if (action != null)
                    action_list.Add (action);
            }
        }
        return action_list;
    }
    //#####################################################################
    // get list of bizProcs whose parent is the given bizProc
    //#####################################################################
    public List<ActiveBizProc> getDependentBizProcs (string bizProcId)
    {
        // Null, not an empty list, is returned when no dependent is found.
        List<ActiveBizProc> dependents = null;

        // search through parentBizProcs list of each "active" business 
        // process to find instances whose parent = bizProcId

        foreach (BizProcOfflineState state in m_pageState.BizProcStates.Values) {
            foreach (List<ParentBizProcInfo> parents in state.ParentBizProcs.Values) {
                foreach (ParentBizProcInfo info in parents) {
                    // A "_all" parent matches every proc except the one asked about. The break
                    // only leaves the current parents list, so a state that matches in several
                    // lists of ParentBizProcs is added once per list.
                    if (bizProcId == info.ParentId || (info.ParentId == "_all" && state.Id != bizProcId)) {
                        if (dependents == null)
                            dependents = new List<ActiveBizProc> ();

                        // The dependent is built from its offline state if it is not yet active.
                        dependents.Add (getActiveBizProc (state.Id));
                        break;
                    }
                }
            }
        }

        return dependents;
    }
    //#####################################################################
    public bool shouldUpdateRuleBeCalledAsync (ActiveBizProc bizProc)
    {
        bool isAsync = false;
        // Defaults to false unless the state has an updateAsync field whose value Cmn.IsTrue
        // accepts.
        if (bizProc.OfflineState.State.containsField ("updateAsync"))
            isAsync = Swaf.Cmn.IsTrue (bizProc.OfflineState.State.get ("updateAsync"));
        return isAsync;
    }
    //################################################################
    public Dictionary<string, ActiveBizProc> ActiveBizProcs
    { 
        get { return m_activeBizProcs; } 
    }
    public Dictionary<string, ActiveWidget> ActiveWidgets
    { 
        get { return m_activeWidgets; } 
    }

    /// <summary>
    /// Group 1 is the proc id before the first dot, group 2 is the action name up to '(' or a
    /// comma, and the optional group 3 holds the parenthesised part whose contents, up to the first
    /// ')', are group 4.
    /// </summary>
    private static Regex s_actionRegex = new Regex (@"([^\.,]+)\.([^\(,]+)(\(([^\)]+)\))?");
}



}
