/*
 * Provides an ajax-capable menu whose state lives in the page's business-process coordinator. On
 * load it either registers an active widget for itself or restores its item list from the widget
 * offline state that Render saved on the previous request. It also makes sure the shared menu
 * business process exists, parented to "loginBP". During ajax events, normal rendering is skipped:
 * getState renders the menu HTML into the client state, and processAjaxEvent walks the item tree
 * to trigger matching ActionMenuItems. The item classes add privilege-based visibility, menus
 * built from "getArticles" results, and items that run business-process actions.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Alronia.Gui.AspNet;
using Alronia;
using Articles.Gui.AspNet;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using System.IO;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

namespace Alronia.Gui.AspNet.Ajax
{
    [AspNetHostingPermission(System.Security.Permissions.SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [Serializable, ParseChildren(true, "Items"), Themeable(true)]
    public class Menu : Alronia.Gui.AspNet.Menu, IAjaxClientControl, Swaf.Gui.IWidget
    {
        protected IApplication m_app;
        /// <summary>
        /// When false, OnLoad restores the saved item list instead of defining a new active widget;
        /// set through CreateOnLoad.
        /// </summary>
        protected bool m_createActiveOnLoad = true;
        protected int m_ajaxRefreshRate = -1;
        protected ActiveBizProc m_bizProc = null;
        protected bool m_isPartOfParentAjaxControl = false;

        #region construction
        public Menu() : base()
        {
        }

        /// <summary>
        /// Takes its control ID from the widget state id, so the menu is identified by the id of
        /// the widget it was built from.
        /// </summary>
        public Menu(ActiveWidget widget)
        {
            ID = widget.State.Id;
        }
        #endregion

        public int AjaxRefreshRate { get { return m_ajaxRefreshRate; } set { m_ajaxRefreshRate = value; } }

        /// <summary>
        /// Resolved lazily on first use and cached for the control's lifetime.
        /// </summary>
        protected IApplication App
        {
            get
            {
                if (m_app == null)
                    m_app = Application.currentApp;
                return m_app;
            }
        }

        public bool IsPartOfParentAjaxControl
        {
            get { return m_isPartOfParentAjaxControl; }
            set { m_isPartOfParentAjaxControl = value; }
        }

        #region overrides
        /// <summary>
        /// Asks the item for its HTML using MenuItemTemplate, then resolves resource-manager macros
        /// in it; a null template stays null.
        /// </summary>
        protected override String getMenuItemHtml(Boolean includeImgSpan, IBasicMenuItem bmi)
        {
            string template = bmi.getMenuItemHtml(this, includeImgSpan, MenuItemTemplate);

            return (template == null) ? null : App.resMgr.resolve(template);
        }

        /// <summary>
        /// A relative url such as "products.aspx" has no ':' and no prefix, so it becomes
        /// "$CmpSetting(sitePath)$products.aspx" before resolving. A url containing ':', such as
        /// one with a scheme, or one already starting with the prefix, is resolved as is.
        /// </summary>
        protected override String getMenuItemNavUrl(IMenuItem mi)
        {
            String navUrl = base.getMenuItemNavUrl(mi);
            if (navUrl != null)
            {
                if (navUrl.IndexOf(':') == -1 && !navUrl.StartsWith("$CmpSetting(sitePath)$"))
                    navUrl = App.resMgr.resolve("$CmpSetting(sitePath)$" + navUrl);
                else
                    navUrl = App.resMgr.resolve(navUrl);
            }

            return navUrl;
        }

        /// <summary>
        /// Saves the menu items into the widget's offline state and renders the menu,
        /// unless the request is an ajax event.
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            // Storing Items in the offline state lets a later request that has CreateOnLoad set to
            // false restore the same item list in OnLoad.
            State.saveControlState(this);
            ((IDictionary)State.State)["Items"] = Items;
            // Set before rendering because both base.Render and getState pass PrimaryCssClass to
            // the menu markup.
            PrimaryCssClass = "ksg-ui ksg-asp-menu";

            // During an ajax event no HTML is written here; the client receives the menu through
            // getState instead.
            if (!(Page is PelvotoBasePage && ((PelvotoBasePage)Page).IsAjaxEvent))
                base.Render(writer);
        }
        #endregion overrides
        #region OnEvent methods
        /// <summary>
        /// Defines an active widget for this menu, or restores the menu items from the
        /// saved offline state, and makes sure the menu's business process exists.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            // Reading State creates and registers the offline state if none exists yet.
            WidgetOfflineState state = State;
            if (m_createActiveOnLoad)
            {
                ActiveWidget aw = new Swaf.Gui.ActiveWidget(this, BPC, state);
                aw.CreatedFromPage = false;
                BPC.defineActiveWidget(aw);
            }
            else if (State.getControlState(this))
            {
                // Reuses the list saved by Render, replacing whatever items the markup produced.
                m_items = (List<IBasicMenuItem>)((IDictionary)State.State)["Items"];
            }
            //force creation to occur
            ActiveBizProc proc = BizProc;
            // Runs after the widget is defined or the items are restored, and after the business
            // process is forced into existence.
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
        #endregion OnEvent methods

        public BizProcCoordinator BPC
        {
            // Null when the page is not an IPage; State and BizProc dereference it, so they
            // require an IPage host.
            get { return (Page is IPage) ? ((IPage)Page).BPC : null; }
        }

        protected WidgetOfflineState State
        {
            get
            {
                // Keyed by WidgetId, which is ClientID, so the saved state follows the control's
                // position in the page hierarchy.
                WidgetOfflineState st = BPC.getWidgetOfflineState(WidgetId);
                if (st == null)
                {
                    // A new state records this control's assembly-qualified type, the fixed widget
                    // type and the fixed parent process ids.
                    BPC.addWidgetOfflineState(st = new WidgetOfflineState(WidgetId, GetType().AssemblyQualifiedName));
                    st.BizProcWidgetType = BizProcWidgetType;
                    st.setParentBizProcIds(ParentBizProcIds);
                }
                return st;
            }
        }

        public ActiveBizProc BizProc
        {
            get
            {
                if (m_bizProc == null)
                {
                    // Every menu uses the fixed "AlroniaMenu" ids, so all menus on the page share
                    // one business process.
                    m_bizProc = BPC.getActiveBizProc(ParentBizProcIds);
                    // On first use, an offline state is registered with a "loginBP" parent that
                    // has a Create dependency and factory name "smenu". The active process is then
                    // fetched again from the coordinator.
                    if (m_bizProc == null)
                    {
                        //create new active biz proc to manage this menu.
                        BizProcOfflineState offlineState = new BizProcOfflineState(ParentBizProcIds);
                        offlineState.addParentBizProcInfo(new ParentBizProcInfo("loginBP", "loginBP", null, null, ParentBizProcDependency.Create, false));
                        offlineState.FactoryName = "smenu";
                        BPC.addBizProcOfflineState(offlineState);
                        m_bizProc = BPC.getActiveBizProc(ParentBizProcIds);
                        // Wraps the newly created active process in the menu business process.
                        AlroniaMenuBizProc smenu = new AlroniaMenuBizProc(m_bizProc);
                    }
                }
                return m_bizProc;
            }
        }

        public bool CreateOnLoad { set { m_createActiveOnLoad = value; } }

        public void setState(XmlElement clientState)
        {
        }

        public void getState(XmlElement clientState, string pageHtml)
        {
            StringWriter sw = new StringWriter();
            using (HtmlTextWriter writer = new HtmlTextWriter(sw))
            {
                // Renders only the menu area into a string, so the client can replace the menu's
                // markup through the "html" attribute.
                renderMenuArea(writer, Items, Orientation, NumLayers, PrimaryCssClass, CssClass, ItemNumLayers, ItemCssClass, ClientID);

                clientState.SetAttribute("html", sw.ToString());
            }
        }

        public void processAjaxEvent(XmlElement eventInfo)
        {
            processAjaxEvent(eventInfo, Items);
        }

        /// <summary>
        /// Searches depth-first. An ActionMenuItem whose EventName exactly matches, case included,
        /// is triggered, and its own children are not searched. Other items with children are
        /// searched recursively. Every matching item is triggered, so duplicate event names fire
        /// more than once.
        /// </summary>
        protected void processAjaxEvent(XmlElement eventInfo, List<IBasicMenuItem> items)
        {
            string evtName = eventInfo.GetAttribute("event");

            foreach (IBasicMenuItem bmi in items)
            {
                IMenuItem mi = bmi as IMenuItem;
                if (bmi is ActionMenuItem && string.Compare(((ActionMenuItem)bmi).EventName, evtName) == 0)
                    ((ActionMenuItem)bmi).triggerEvent();
                else if (mi != null && mi.Items.Count > 0)
                    processAjaxEvent(eventInfo, mi.Items);
            }
        }
        #region IActiveWidget properties
        public bool NeedToGenerateHtmlWithServerControls
        {
            get { return false; }
        }
        public BizProcWidgetType BizProcWidgetType
        {
            get { return BizProcWidgetType.other; }
            // The setter ignores its value, so the widget type is always other.
            set { }
        }

        public string ParentBizProcIds
        {
            get { return "AlroniaMenu"; }
            // The setter ignores its value, so every menu reports the same "AlroniaMenu" parent
            // id.
            set { }
        }

        public string WidgetId
        {
            get { return ClientID; }
        }
        #endregion
    }

    /// <summary>
    /// Business process behind the shared menu: read-only edit privilege, no rule names, and it
    /// collects the widgets of type other on the first showData call.
    /// </summary>
    public class AlroniaMenuBizProc : BaseBusinessProcess
    {
        protected IList<object> m_childCtrls = null;
        #region construction
        public AlroniaMenuBizProc(ActiveBizProc procState) : base(procState) { }
        #endregion

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                return Swaf.Security.Privileges.ReadOnly;
            }
        }

        protected override void setupRuleNames()
        {

        }

        public override void showData(ForceLevel level)
        {
            if (m_childCtrls == null)
                m_childCtrls = (List<object>)m_procState.getChildControls(BizProcWidgetType.other);
        }
    }

    #region primary items
    /// <summary>
    /// Menu item that is shown only when the current user has the required privilege and authentication state.
    /// </summary>
    [Serializable]
    public class SecureMenuItem : MenuItem
    {
        protected string m_securityAppFunction = null;
        protected Swaf.Security.Privileges m_privLevel = Swaf.Security.Privileges.ReadOnly; //default.
        protected bool m_mustBeAuthenticated = false;
        /// <summary>
        /// Separates an explicit MustBeAuthenticated = false from the default, so only an explicit
        /// false hides the item from authenticated users.
        /// </summary>
        protected bool m_authenticatedOptionSet = false;

        public string AppFunction
        {
            get { return m_securityAppFunction; }
            set { m_securityAppFunction = value; }
        }

        public Swaf.Security.Privileges PrivilegeLevel
        {
            get { return m_privLevel; }
            set { m_privLevel = value; }
        }

        public bool MustBeAuthenticated
        {
            get { return m_mustBeAuthenticated; }
            set { m_mustBeAuthenticated = value; m_authenticatedOptionSet = true; }
        }

        /// <summary>
        /// Example: with AppFunction set and PrivilegeLevel ReadOnly, a principal holding at least
        /// ReadOnly passes. The authentication check below can then only turn the result to false.
        /// If MustBeAuthenticated was never set, authentication is ignored.
        /// </summary>
        public override bool Visible
        {
            get
            {
                bool ret = true;
                if (!Cmn.IsEmpty(AppFunction))
                {
                    Swaf.Security.Privileges priv = Application.currentApp.securityMgr.currentPrincipal.getPrivilege(AppFunction);
                    ret = priv >= PrivilegeLevel;
                }
                bool authenticated = false;
                // Without additional info the user counts as not authenticated.
                if (Application.currentApp.securityMgr.currentPrincipal.additionalInfo != null)
                    authenticated = Cmn.IsTrue(Application.currentApp.securityMgr.currentPrincipal.additionalInfo.get("authenticated"));
                if ((MustBeAuthenticated && !authenticated)
                    || (!MustBeAuthenticated && m_authenticatedOptionSet && authenticated))
                    ret = false;
                return ret;
            }
        }
    }

    /// <summary>
    /// Many more options can be added such as static top/bottom items, more child items
    /// </summary>
    [Serializable]
    public class ArticleListMenuItem : SecureMenuItem
    {
        protected string m_pid; //parent id;
        protected string m_navLink;
        protected int m_maxElements = -1;
        protected string m_treeName = null;
        protected bool m_entireTree=false;
        protected bool m_includeSelf=true;
        protected string m_itemTemplate = null;
        protected bool m_shareCssClassWithChildItems = false;
        protected List<FilterOption> m_filters = new List<FilterOption>();
        protected List<SortOption> m_orderBy = new List<SortOption>();

        public ArticleListMenuItem() : base() { }

        public string ArticleId { get { return m_pid; } set { m_pid = value; } }
        public int MaxElements { get { return m_maxElements; } set { m_maxElements = value; } }
        public string TreeName { get { return m_treeName; } set { m_treeName = value; } }
        public string NavLink { get { return m_navLink; } set { m_navLink = value; } }
        public bool EntireTree { get { return m_entireTree; } set { m_entireTree = value; } }
        public bool IncludeSelf { get { return m_includeSelf; } set { m_includeSelf = value; } }
        public bool ShareCssClassWithChildItems { get { return m_shareCssClassWithChildItems; } set { m_shareCssClassWithChildItems = value; } }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string Template { get { return m_itemTemplate; } set { m_itemTemplate = value; } }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<FilterOption> Filter { get { return m_filters; } }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<SortOption> Sort { get { return m_orderBy; } }

        /// <summary>
        /// Passes the item's settings to the "getArticles" rule with filter and sort options. The
        /// tree name is sent only when non-empty, and maxElements only when greater than zero. The
        /// result is null when the call results are not an IBizObjList.
        /// </summary>
        protected IBizObjList getArticles()
        {
            FlexiMap map = new FlexiMap();
            map.put("parentId", ArticleId);
            map.put("listDetailLevel", DetailLevel.idAndTitle);
            map.put("includeSelf", IncludeSelf);
            map.put("includeCounts", true);
            map.put("stripLeading", true);
            map.put("entireTree", EntireTree);
            map.put("resetDepth", true);
            if (!Cmn.IsEmpty(TreeName))
                map.put("objectTreeName", TreeName);
            if (MaxElements > 0)
                map.put("maxElements", MaxElements);
            IResults res = Application.currentApp.ruleMgr.execute("getArticles", map, FilterSortOption.createFilterSortOption(Filter, Sort));
            return res.CallResults as IBizObjList;
        }

        public override void setupMenuItem(IMenu parentMenu)
        {
            // Starts from an empty child list, so each setup rebuilds the children rather than
            // appending to earlier ones.
            m_items = new List<IBasicMenuItem>();
            base.setupMenuItem(parentMenu);
            // parentItems holds the item lists to return to when depth drops, and prevBizObjs
            // holds the ancestor articles used to build default urls. The two are pushed and
            // popped in step with each depth change.
            Stack<List<IBasicMenuItem>> parentItems = new Stack<List<IBasicMenuItem>>();
            List<IBasicMenuItem> curItems = Items;
            IMenuItem lastMenuItem = null;
            int lastDepth = 0;
            IBizObjList bizObjs = getArticles();
            if (bizObjs == null)
                return;
            Stack<IBizObj> prevBizObjs = new Stack<IBizObj>();
            // The wrapper is pointed at each article in turn, so NavLink and Template resolve
            // against the current article's fields.
            NameAddressSupportDictionaryWrapper wrapper = new NameAddressSupportDictionaryWrapper((INameAddressSupport)null);
            for (int i = 0; i < bizObjs.numElements; i++)
            {
                IBizObj bizObj = bizObjs[i];
                wrapper.InnerElement=bizObj;
                int depth = (int)bizObj.get("depth");
                // Example with Sharing off, depths 0,1,1,2,1: the first row becomes this item. The
                // rows at depth 1 go into this item's Items. The depth-2 row goes under the second
                // depth-1 item. When depth falls back to 1, one pop returns to this item's Items.
                if (depth > lastDepth && i>0)
                    prevBizObjs.Push(bizObjs[i-1]);
                else if (depth < lastDepth)
                    for (int d = depth; d < lastDepth; d++)
                        prevBizObjs.Pop();
                // With ChildLayoutType.Sharing, curItems never changes, so all rows land flat in
                // this item's Items; the ancestor stack is still kept for urls.
                if (ChildLayout != ChildLayoutType.Sharing && lastMenuItem != null)
                {
                    if (depth > lastDepth)
                    {
                        parentItems.Push(curItems);
                        curItems = lastMenuItem.Items;
                    }
                    else if (depth < lastDepth)
                        for (int d = depth; d < lastDepth; d++)
                            curItems = parentItems.Pop();
                }

                // An article's own "readMoreJump" takes priority over NavLink and the generated
                // url.
                string navUrl = (string)bizObj.get("readMoreJump");
                if (Cmn.IsEmpty(navUrl))
                {
                    if (NavLink!=null)
                    {
                        navUrl = Application.currentApp.resMgr.resolve(NavLink, wrapper);
                    }
                    else
                    {
                        String gen = "";
                        if (prevBizObjs.Count > 0)
                            gen = prevBizObjs.Peek().get("uniqueId") + "_";
                        // Example: a child with uniqueId "b" under a parent with uniqueId "a" gets
                        // "/articles/a_b.aspx"; with no ancestor, it gets "/articles/b.aspx".
                        navUrl = "/articles/" + gen + bizObj.get("uniqueId") + ".aspx";
                    }
                }

                // The first row configures this item itself, filling Text and NavigateUrl only
                // when they are not already set. lastDepth is not updated for it.
                if (lastMenuItem == null)
                {
                    lastMenuItem = this;
                    if (Cmn.IsEmpty(Text))
                        Text = (string)bizObj.get("calculatedShortTitle");
                    if (NavigateUrl == null)
                        NavigateUrl = navUrl;
                    // Decrementing i makes the same first row be processed again as an ordinary
                    // child entry.
                    if (!IncludeSelf)
                        i--;
                }
                else
                {
                    IMenuItem mi = new MenuItem((string)bizObj.get("calculatedShortTitle"), navUrl);
                    if (!Cmn.IsEmpty(Template))
                        mi.Text = Application.currentApp.resMgr.resolve(Template, wrapper);
                    if (ShareCssClassWithChildItems)
                        mi.CssClass = CssClass;
                    curItems.Add(mi);
                    lastDepth = depth;
                    lastMenuItem = mi;
                }
            }
        }
    }
    #endregion primary items

    #region action items
    [Serializable]
    public class ActionMenuItem : MenuItem
    {
        /// <summary>
        /// Not serialized, so a deserialized item has no parent until onLoadMenuSetup runs; until
        /// then Visible is false and BPC is null.
        /// </summary>
        [NonSerialized]
        protected Menu m_parent = null;
        protected string m_eventName = null;
        protected string m_actions;

        public ActionMenuItem() : base() { }

        public string Actions { get { return m_actions; } set { m_actions = value; } }
        protected object m_triggerParam;
        public virtual object TriggerParam { get { return m_triggerParam; } set { m_triggerParam = value; } }
        public string EventName { get { return (m_eventName == null) ? ID : m_eventName; } set { m_eventName = value; } }
        
        /// <summary>
        /// An available action decides visibility, and the result is stored in the menu process's
        /// offline state under the item ID. During an ajax event with no action to check, the
        /// stored value is read back, so the item matches what the client was last shown.
        /// </summary>
        public override bool Visible
        {
            get
            {
                bool ret = false;
                if (m_parent != null)
                {
                    bool ajax = BPC.HostView is IPelvotoPage && ((IPelvotoPage)BPC.HostView).IsAjaxEvent;
                    //see if we can get a valid (non-null)  action to check availability for.

                    IAction action = getActionForAvailability();

                    if (action != null)
                    {
                        ActionAvailability a = ActionAvailability.none;
                        a = action.Availability;
                        ret = (a == ActionAvailability.enabled);
                        m_parent.BizProc.OfflineState.State.put(ID, ret);
                    }
                    else if (ajax) //make sure we are recreating the state that the client "should be using"
                    {
                        ret = Cmn.IsTrue(m_parent.BizProc.OfflineState.State.get(ID));
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Uses the first action in Actions, skipping a leading "VerifyUser" when another action
        /// follows it.
        /// </summary>
        protected virtual IAction getActionForAvailability()
        {
            List<IAction> actions = BPC.getBizProcActions(Actions, false);
            IAction action = null;
            if (actions != null && actions.Count>0)
            {
                action = actions[0];
                if (action != null && action.Id.CompareTo("VerifyUser")==0 && actions.Count>1)
                    action = actions[1];
            }
            return action;
        }

        /// <summary>
        /// Actions must be set, because it is split on commas. A parameter supplied by the
        /// coordinator wins over TriggerParam. Only enabled actions run. A parameterless trigger
        /// returning false stops the remaining actions, while the result of a parameterised trigger
        /// is not checked.
        /// </summary>
        public virtual void triggerEvent()
        {
            string[] actions = Actions.Split(',');
            foreach (string actionName in actions)
            {
                object outParam = null;
                IAction action = BPC.getBizProcAction(actionName, ref outParam, true);
                if (outParam == null)
                    outParam = TriggerParam;
                if (action != null && action.Enabled)
                {
                    if (outParam == null)
                    {
                        if (!action.trigger())
                            return;
                    }
                    else
                        action.trigger(outParam);
                }
            }
        }

        public override void onLoadMenuSetup(IMenu parent)
        {
            base.onLoadMenuSetup(parent);
            if (parent is Menu)
                m_parent = (Menu)parent;
        }

        /// <summary>
        /// Uses m_parent rather than the parent argument, so onLoadMenuSetup must already have
        /// bound it to a Menu. Generated sub-items carry a TriggerParam and skip this block.
        /// </summary>
        public override void setupMenuItem(IMenu parent)
        {
            if (TriggerParam == null)
            {
                IAction action = getActionForAvailability();
                if (action != null)
                {
                    // Registers the action's own parent process as a parent of the menu process
                    // under this item's ID, with a Create dependency.
                    m_parent.BizProc.OfflineState.addParentBizProcInfo(
                        new ParentBizProcInfo(ID, action.ParentProcess.Id, null, null, ParentBizProcDependency.Create, false));
                    //now create submenu using this action chain's UIParameter options if there are any.
                    IList options = action.ValidParameterOptions;
                    if (options != null)
                    {
                        m_items = new List<IBasicMenuItem>();
                        foreach (IActionParameter param in options)
                        {
                            ActionMenuItem item = new ActionMenuItem();
                            // Example: an item with ID "save" produces children "savex0", "savex1"
                            // and so on, in option order.
                            item.ID = ID + 'x' + m_items.Count;
                            item.Actions = Actions;
                            item.Text = param.DisplayName;
                            item.m_parent = m_parent;
                            item.TriggerParam = param.Value;
                            m_items.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a leaf item with a parent, single quotes in the base script become double quotes
        /// before it is prefixed to the generated call. Example: process id "p", widget "m1" and
        /// event "save" give pBizProc.triggerEvent("m1","save");return false; where "return false"
        /// prevents normal navigation.
        /// </summary>
        public override string ClientClick
        {
            get
            {
                if (m_parent != null && m_items.Count == 0)
                {
                    string baseClientClick = base.ClientClick;
                    if (!Cmn.IsEmpty(baseClientClick))
                        baseClientClick = baseClientClick.Replace('\'', '"');
                    return string.Format(
                                "{0}{1}BizProc.triggerEvent(\"{2}\",\"{3}\");return false;", baseClientClick, m_parent.BizProc.BizProc.Id, m_parent.WidgetId, EventName);
                }
                else
                {
                    return base.ClientClick;
                }
            }
            set
            {
                base.ClientClick = value;
            }
        }

        /// <summary>
        /// An inert link, so a click is handled only by ClientClick.
        /// </summary>
        public override string getCurrentNavigateUrl()
        {
                return string.Format("javascript:;");
        }

        protected BizProcCoordinator BPC
        {
            get
            {
                BizProcCoordinator ret = null;
                if (m_parent != null && m_parent.Page is IPage)
                    ret = ((IPage)m_parent.Page).BPC;
                return ret;
            }
        }
    }

    [Serializable]
    public class ActionSwitchMenuItem : ActionMenuItem
    {
        protected string m_switchId = null;

        public ActionSwitchMenuItem() : base() { }

        public string SwitchId { get { return m_switchId; } set { m_switchId = value; } }

        /// <summary>
        /// Flips the bool session value stored under SwitchId; a missing or non-bool value becomes
        /// true. The item's actions then run as usual.
        /// </summary>
        public override void triggerEvent()
        {
            if (SwitchId != null)
            {
                IDictionary sessionData = Application.currentApp.sessionData;
                if (sessionData[SwitchId] is bool)
                    sessionData[SwitchId] = !(bool)sessionData[SwitchId];
                else
                    sessionData[SwitchId] = true;
            }
            base.triggerEvent();
        }
    }
    #endregion
}
