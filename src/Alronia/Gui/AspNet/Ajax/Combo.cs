/*
 * An AJAX-aware combo box that binds a Pelvoto combo to a business process coordinator (BPC) and
 * the first of its parent business processes. OnLoad registers the control as an active widget and
 * seeds its per-widget offline state with defaults. OnPreRender builds the data URL and appends
 * client scripts that register the combo with its biz proc and raise bizObjSelected or
 * bizObjRefresh events. Those events arrive through processAjaxEvent, or through the Select
 * postback handler, and call selectBizObj or updateBizObj on the biz proc. Settings read through
 * getOffline prefer the offline state and fall back to Cmn property calls. The SelectedBizObj and
 * SelectedBizObjKeyValue setters fill SelectedValues from a business object and persist them so
 * getSetCurBizObjScript can restore the selection on the client.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Xml;
using Pelvoto;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.Gui.AspNet2;
using Swaf.Container;
using ComboSelectAction = Alronia.Gui.AspNet.Pelvoto2.ComboSelectAction;

namespace Alronia.Gui.AspNet.Ajax
{
    public class Combo : Pelvoto.Combo, IBizObjListDisplay2, IAjaxClientControl
    {
        /// <summary>
        /// Backing delegates for the explicit IBizObjListDisplay event accessors declared further
        /// down.
        /// </summary>
        private BizObjChanged bizObjAddedEvent;
        private BizObjChanged bizObjDeletedEvent;
        private BizObjSelectedInfo bizObjSelectedEvent;
        private BizObjChanged bizObjUpdatedEvent;

        /// <summary>
        /// Used only to seed the parent ids of an offline state newly created in State; the
        /// ParentBizProcIds property reads the stored value through getOffline instead.
        /// </summary>
        protected string m_parentBizProcIds = null;
        /// <summary>
        /// When false, OnLoad does not define an active widget and only restores the columns that
        /// OnPreRender saved in the offline state.
        /// </summary>
        protected bool m_createOnLoad = true;
        protected Privileges m_editPriv = Privileges.Edit;
        /// <summary>
        /// Stored as an int but exposed as a string through MaxElements, which parses on set.
        /// </summary>
        protected int m_maxElements = -1;
        protected string m_dataSourceBizRule = null;
        protected string m_dataDetailBizRule = null;
        protected Object m_dataSourceBizRuleParam = null;
        /// <summary>
        /// Chooses, in setupAjaxForBPC, whether a client select raises bizObjSelected or the
        /// guarded bizObjRefresh script.
        /// </summary>
        protected ComboSelectAction m_selectAction = ComboSelectAction.TriggerBizProcSelect;
        /// <summary>
        /// Set by refresh() and by setState for any event other than this combo's own select;
        /// getState then marks the client state with refresh="true".
        /// </summary>
        protected bool m_eventNeedsRefresh = false;
        protected bool m_mySelectEvent = false;
        /// <summary>
        /// Kept so showBizObjs can reapply the same key once a new data source arrives.
        /// </summary>
        protected Object m_selectedKeyValue = null;
        protected bool m_allowArbitraryText = false;
        /// <summary>
        /// Field defaults like this one are only fallbacks: OnLoad copies them into the offline
        /// state when it lacks the key, and later reads go through getOffline.
        /// </summary>
        protected bool m_drivenByBizProc = true;

        protected bool m_isPartOfParentAjaxControl = false;

        public Combo() { }

        public Combo(ActiveWidget widget)
        {
            // The control is named after the widget state it restores.
            ID = widget.State.Id;
        }

        public ComboSelectAction SelectAction
        {
            set { m_selectAction = value; }
            get { return m_selectAction; }
        }

        public bool DrivenByBizProc
        {
            get { return (bool)getOffline("m_drivenByBizProc"); }
            set { putOffline("m_drivenByBizProc", value); }
        }

        public bool AllowArbitraryText
        {
            set { putOffline("m_allowArbitraryText", value); }
            get { return (bool)getOffline("m_allowArbitraryText"); }
        }

        protected virtual void processBizObjSelected(string bizObjId)
        {
            // Requires at least one parent biz proc id, since the first one is indexed without a
            // check.
            if (DrivenByBizProc)
            {
                ActiveBizProc abp = BPC.getActiveBizProc(this.State.ParentBizProcIds[0]);
                abp.BizProc.selectBizObj(bizObjId, this);
            }
        }
        #region Comboractive Data/Event handling code.

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (m_createOnLoad)
            {
                // Checked before State is touched, because the State getter creates and registers
                // an offline state when none exists; otherwise every first load would be treated
                // as a reload.
                bool isReload = (BPC.getWidgetOfflineState(this.WidgetId) != null);
                WidgetOfflineState wos = State;
                ActiveWidget ourWidget = new ActiveWidget(this, BPC, wos);
                ourWidget.CreatedFromPage = !isReload; // if we are reloaded from our offline state, it's not because we were
                // created from a page

                BPC.defineActiveWidget(ourWidget);

                // Each default is written only when the key is missing, so values restored from an
                // earlier request are not overwritten by the markup defaults.
                if (wos.State.get("m_selectAction") == null)
                    wos.State.put("m_selectAction", m_selectAction);
                if (wos.State.get("m_drivenByBizProc") == null)
                    wos.State.put("m_drivenByBizProc", m_drivenByBizProc);
                if (wos.State.get("m_allowArbitraryText") == null)
                    wos.State.put("m_allowArbitraryText", m_allowArbitraryText);
            }
            else if (State.State["columns"] != null)
            {
                // Columns saved by OnPreRender on an earlier request are restored here when the
                // widget is not created on load.
                m_columns = State.State["columns"] as ColumnsEntity;
            }

            Page.ClientScript.RegisterClientScriptBlock(typeof(Combo), "PerCombo", String.Format(""), true);

            // Handles server-side Select events; client-side selects go through the scripts added
            // in setupAjaxForBPC.
            Select += new EventHandler(Combo_Select);
        }

        protected static string s_ajaxUrl = "/BaseCode/PelvotoLiveStreamHandler.aspx?pi={0}&bpi={1}";

        /// <summary>
        /// Builds GetDataUrl for the client. For example, page id P, biz proc offline id B, rule R,
        /// LinkClient mode with a parameter gives
        /// ".../PelvotoLiveStreamHandler.aspx?pi=P&amp;bpi=B&amp;br=R&amp;brp=&lt;resolved
        /// param&gt;&amp;mhp=2"; outside LinkClient mode the mhp parameter is left off.
        /// </summary>
        protected void setupGetDataUrl()
        {
            ActiveBizProc abp = null;
            if (State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
                abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

            string getDataUrl = String.Format("/BaseCode/PelvotoLiveStreamHandler.aspx?pi={0}",
                BPC.PageState.PageId);

            // mustHaveParam is 0 outside LinkClient mode, 1 in LinkClient mode, and 2 in LinkClient mode
            // with a rule parameter.
            int mustHaveParam = (Mode == ComboMode.LinkClient) ? 1 : 0;
            if (mustHaveParam == 1 && DataSourceBizRuleParam != null)
                mustHaveParam = 2;

            getDataUrl = Page.Response.ApplyAppPathModifier(getDataUrl); // add app path for one-off GetDataUrl case

            // The biz proc id is added only when a parent biz proc exists and the combo is driven
            // by it.
            if (abp != null && DrivenByBizProc)
                getDataUrl = getDataUrl + "&bpi=" + abp.OfflineState.Id;

            if (DataSourceBizRule != null)
                getDataUrl = getDataUrl + "&br=" + DataSourceBizRule;
            if (DataSourceBizRuleParam != null)
            {
                // Without a current business object the parameter is resolved on its own;
                // otherwise the resolver also receives the active biz proc wrapped in a
                // NameAddressSupportDictionaryWrapper.
                if (abp == null || abp.BizProc.CurrentBizObj == null)
                    getDataUrl = getDataUrl + "&brp=" + Swaf.Application.currentApp.resMgr.resolve(DataSourceBizRuleParam);
                else
                    getDataUrl = getDataUrl + "&brp=" + Swaf.Application.currentApp.resMgr.resolve(DataSourceBizRuleParam,
                        new NameAddressSupportDictionaryWrapper(abp));
            }

            if (mustHaveParam != 0)
                getDataUrl += "&mhp=" + mustHaveParam;

            GetDataUrl = getDataUrl;
        }

        public override XmlDataHandler Data
        {
            get
            {
                // In Client mode with a data source rule, every read assigns a fresh
                // PrisatorXmlDataHandler through the base setter before returning the base value.
                bool isLinkClient = (Mode == ComboMode.LinkClient) ? true : false;

                if (Mode == ComboMode.Client && DataSourceBizRule != null)
                {
                    Data = new PrisatorXmlDataHandler(Page, DataSourceBizRule, DataSourceBizRuleParam, isLinkClient);
                }

                return base.Data;
            }
        }

        /// <summary>
        /// In all four scripts {0} is the combo's ClientID and {1} the biz proc offline id. A
        /// client variable named ClientID+"DoTrig" is declared on load and set true by the
        /// before-select script. The refresh script raises bizObjRefresh only when that flag is
        /// true and clears it first, so a select that did not pass through BeforeSelect does not
        /// trigger a refresh. Doubled braces are literal braces for String.Format.
        /// </summary>
        protected static string s_innerRegisterScript = "var cctl = new ClientControl(pelvoto.getComponent('{0}'), setComboState, getComboState);cctl.id = '{0}';{1}BizProc.addClientControl(cctl);{0}DoTrig = false;";

        protected static string s_triggerScript = "var combo = pelvoto.getComponent('{0}');{1}BizProc.triggerEvent('{0}', 'bizObjSelected', combo.GetSelectedRowValues()[0]);";

        protected static string s_refreshTriggerScript = "if({0}DoTrig!= null && {0}DoTrig==true){{{0}DoTrig=false;var combo = pelvoto.getComponent('{0}');{1}BizProc.triggerEvent('{0}', 'bizObjRefresh', combo.GetSelectedRowValues()[0]);}}";

        protected static string s_beforeSelectRefreshScript = "{0}DoTrig = true;";

        protected void setupAjaxForBPC()
        {
            ActiveBizProc abp = null;
            // Unlike setupGetDataUrl, this assumes ParentBizProcIds on the state is not null.
            if (State.ParentBizProcIds.Count > 0)
            {
                abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                if (abp != null)
                {
                    // Prepended so that the combo is registered with its client biz proc before
                    // any existing load script runs.
                    ClientEvents.Load = String.Format(s_innerRegisterScript, this.ClientID,
                        abp.OfflineState.Id) + ClientEvents.Load;

                    // TriggerBizProcSelect also needs DrivenByBizProc; RefreshOnly does not.
                    if (m_selectAction == ComboSelectAction.TriggerBizProcSelect && DrivenByBizProc)
                        ClientEvents.Select += String.Format(s_triggerScript, this.ClientID, abp.OfflineState.Id);
                    else if (m_selectAction == ComboSelectAction.RefreshOnly)
                    {
                        ClientEvents.Select += String.Format(s_refreshTriggerScript, this.ClientID,
                            abp.OfflineState.Id);
                        ClientEvents.BeforeSelect += String.Format(s_beforeSelectRefreshScript, this.ClientID);
                    }
                }
            }

            // A Client-mode combo with no data source, no source rule and parent biz procs falls
            // back to listing the biz proc's SourceBizObjs.
            if (Mode == ComboMode.Client &&
                Data.provider().getDataSource() == null &&
                Cmn.IsEmpty(DataSourceBizRule) &&
                !Cmn.IsEmpty(ParentBizProcIds))
            {
                if (abp == null)
                    abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                if (abp != null)
                    Data.provider().setDataSource(abp.BizProc.SourceBizObjs);
            }
        }

        private void Combo_Select(object sender, EventArgs e)
        {
            // The first selected value is used as the business object id, the same value the
            // client trigger script sends from GetSelectedRowValues()[0].
            if (State.ParentBizProcIds.Count > 0 && DrivenByBizProc)
            {
                ActiveBizProc abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                abp.BizProc.selectBizObj(SelectedValues[0], this);
            }
        }

        /// this method registers our Ajax JavaScript routines
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // The URL is built before the client scripts are added; the columns are saved so a
            // later load with CreateOnLoad false can restore them.
            setupGetDataUrl();
            State.State["columns"] = Columns;

            setupAjaxForBPC();
        }

        protected Swaf.Gui.AspNet2.BizProcCoordinator BPC
        {
            // Null when the page is not a Swaf IPage; State, putOffline and getOffline all check
            // for this.
            get { return Page is Swaf.Gui.AspNet2.IPage ? ((Swaf.Gui.AspNet2.IPage)Page).BPC : null; }
        }

        protected WidgetOfflineState State
        {
            get
            {
                // The offline state is keyed by WidgetId (the ClientID). When missing it is
                // created, registered with the BPC and seeded from m_parentBizProcIds; without a
                // BPC the result is null.
                WidgetOfflineState wos = BPC == null ? null : BPC.getWidgetOfflineState(this.WidgetId);
                if (wos == null && BPC != null)
                {
                    BPC.addWidgetOfflineState(wos = new WidgetOfflineState(this.WidgetId, this.GetType().AssemblyQualifiedName));
                    wos.setParentBizProcIds(m_parentBizProcIds);
                    wos.BizProcWidgetType = BizProcWidgetType;
                }
                return wos;
            }
        }

        #endregion

        #region ICombo interface implementation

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

        #endregion


        #region IBizObjListDisplay Interface Implementation
        public event BizObjChanged BizObjAdded
        {
            add { bizObjAddedEvent += value; }
            remove { bizObjAddedEvent -= value; }
        }

        public event BizObjChanged BizObjDeleted
        {
            add { bizObjDeletedEvent += value; }
            remove { bizObjDeletedEvent -= value; }
        }

        public event BizObjSelectedInfo BizObjSelected
        {
            add { bizObjSelectedEvent += value; }
            remove { bizObjSelectedEvent -= value; }
        }

        public event BizObjChanged BizObjUpdated
        {
            add { bizObjUpdatedEvent += value; }
            remove { bizObjUpdatedEvent -= value; }
        }

        public Privileges EditPrivilege
        {
            set { m_editPriv = value; }
            get { return m_editPriv; }
        }

        public string MaxElements
        {
            // A non-numeric value makes Int32.Parse throw FormatException.
            set { m_maxElements = Int32.Parse(value); }
            get { return m_maxElements.ToString(); }
        }

        public IBizObj SelectedBizObj
        {
            set
            {
                // The previous selection is cleared so that one value per column is added.
                // BoundColumns receive their DataField value from the object. If the columns yield
                // 7 and Red and DataTextField names the second column, SelectedValues becomes
                // ["7","Red"] and the text box shows Red. A null column value is stored as "".
                SelectedValues.Clear();
                for (int i=0; i < Columns.Columns.Count; ++i)
                {
                    Pelvoto.Column c = Columns.Columns[i];
                    object setting = c.getValueForRow("", value, (c is Pelvoto.BoundColumn) ? value.get(((Pelvoto.BoundColumn) c).DataField) : null);
                    string strVal = (setting == null) ? "" :
                        setting.ToString();
                    SelectedValues.Add(strVal);
                    if (c.Name.CompareTo(DataTextField) == 0)
                        TextBox.Value = m_initialValue = strVal;
                }

                if (State != null)
                {
                    // Persisted so that getSetCurBizObjScript can restore the values on an AJAX
                    // container reload.
                    State.State.put("SelectedValues", SelectedValues);
                }
            }
            get { return null; }
        }

        internal void setupScriptBizObjForSelected(XmlElement bizobj)
        {
             // Writes the first selected value under the control's ID and the last under
             // ID+"_dispName"; with ["7","Red"] that gives 7 and Red, and with no selection both
             // are "".
             string id = this.ID;
                string textValue = "";
                string selectedValue = "";
                if (SelectedValues.Count > 0)
                {
                    textValue = SelectedValues[0];
                    selectedValue = SelectedValues[SelectedValues.Count - 1];
                }
                bizobj.SetAttribute(id, textValue);
                bizobj.SetAttribute(id + "_dispName", selectedValue);


        }

        internal string getSetCurBizObjScript(bool forContainerReloadOnAjax)
        {
            string script = null;
            // Without a reload, the script copies values from a client-side bizobj element: text
            // from attribute ID+DataTextField and each hidden SelectedValue input from
            // ID+DataField. Every column must be a BoundColumn here, because each one is cast.
            if (! forContainerReloadOnAjax)
            {
                script = String.Format("var combo = pelvoto.getComponent('{0}');" +
                        "combo.SetTextValue(bizobj.getAttribute('{1}'));", ClientID,
                        ID + DataTextField);

                for (int i=0; i < Columns.Columns.Count; ++i)
                {
                    script = String.Format("{0}$ntb('{1}SelectedValue{2}').value=bizobj.getAttribute('{3}');",
                        script, ClientID, i, ID + ((BoundColumn) Columns.Columns[i]).DataField);
                }
            } else
            {
                // On a reload, row values saved in the offline state are used when none are
                // selected in this request; if there are still none, null is returned.
                if (SelectedValues.Count == 0 && State.State.containsField("SelectedValues"))
                    m_selectedRowValues = (List<String>) State.State["SelectedValues"];

                if (m_selectedRowValues != null)
                {
                    string textVal = m_initialValue;
                    // With no initial text, the text comes from the DataTextField column's
                    // position in the row values, provided that index is within range.
                    if (textVal == null && DataTextField != null && SelectedValues.Count > 0)
                    {
                        int textInd = calculateColIndex(DataTextField);
                        if (textInd != -1 && textInd < m_selectedRowValues.Count)
                            textVal = m_selectedRowValues[textInd];
                    }

                    script = String.Format("var combo = pelvoto.getComponent('{0}');combo.SetTextValue('{1}');",
                        ClientID, textVal == null ? null : jsEscape(textVal));

                    for (int i=0; i < m_selectedRowValues.Count; ++i)
                    {
                        script = String.Format("{0}$ntb('{1}SelectedValue{2}').value='{3}';",
                            script, ClientID, i, jsEscape(m_selectedRowValues[i]));
                    }
                }
            }

            return script;
        }

        /// setting this allows us to explicitly set the value of the text tied to
        /// our data.
        public Object SelectedBizObjKeyValue
        {
            get { throw new NotSupportedException(); }
            set
            {
                // The key is stored before the lookup so a later showBizObjs can retry it against
                // fresh data.
                m_selectedKeyValue = value;
                IBizObj bizObj = null;
                IBizObjList bizObjList = Data.provider().getDataSource() as IBizObjList;
                if (bizObjList != null && value != null)
                {
                    bizObj = bizObjList.search(bizObjList.objectType.KeyFieldNames, value);
                }
                // Lookup order: a key-field search in the current data source, then the detail
                // rule run with the key, then, outside LinkClient mode, the source rule searched
                // by the first column's name.
                if (bizObj == null)
                {
                    // ok we didn't find it, we need to run the detail biz rule for this.
                    if (DataDetailBizRule != null)
                    {
                        IResults res = Swaf.Application.currentApp.ruleMgr.execute(DataDetailBizRule, value);
                        bizObj = res.CallResults as IBizObj;
                    }
                    else if (DataSourceBizRule != null && Mode != ComboMode.LinkClient)
                    {
                        IResults res = null;
                        if (DataSourceBizRuleParam == null)
                            res = Swaf.Application.currentApp.ruleMgr.execute(DataSourceBizRule);
                        else
                            res = Swaf.Application.currentApp.ruleMgr.execute(DataSourceBizRule, DataSourceBizRuleParam);
                        IBizObjList temp = res.CallResults as IBizObjList;
                        if (temp != null)
                        {
                            try
                            {
                                bizObj = temp.search(Columns.Columns[0].Name, value);
                            }
                            catch (Exception e) { }
                        }
                    }
                }

                // A found object fills SelectedValues; a null key with no object clears the
                // persisted selection, while a non-null key that matches nothing leaves it
                // unchanged.
                if (bizObj != null)
                    SelectedBizObj = bizObj;
                else if (m_selectedKeyValue == null && State != null)
                {
                    State.State.put("SelectedValues", null);
                }
            }
        }

        public void getSelectedBizObjs(IBizObjList selected)
        {
            throw new NotSupportedException();
        }

        public void setSelectedBizObjs(IBizObjList selected)
        {
            throw new NotSupportedException();
        }

        public void showBizObjs(IBusinessProcess bizproc, IBizObjCursor cur, bool inContextOfOwnSelect)
        {
            // The cursor's source list replaces the data source, and any remembered key is looked
            // up again in the new list.
            IBizObjList src = cur.Source;
            Data.provider().setDataSource(src);
            if (m_selectedKeyValue != null)
                SelectedBizObjKeyValue = m_selectedKeyValue;
        }

        public void updateBizObjs(IBizObjCursor cur)
        {
            
        }
        #endregion

        #region IBizObjTreeView IBizObjListView Interface Impelentation

        public virtual void refresh()
        {
            // Only sets a flag; the refresh reaches the client through getState.
            m_eventNeedsRefresh = true;
        }

        #endregion

        #region IWidget Implementation

        public Swaf.Gui.BizProcWidgetType BizProcWidgetType
        {
            // Always reports a list widget; assignments are ignored.
            get { return BizProcWidgetType.list; }
            set { return; }
        }

        public string ParentBizProcIds
        {
            set
            {
                // Stored offline first, and the State's parent ids are then updated as well
                // whenever a coordinator exists.
                putOffline("m_parentBizProcIds", value);

                if (BPC != null)
                    State.setParentBizProcIds(value);
            }
            get
            {
                return (string) getOffline("m_parentBizProcIds");
            }
        }

        public string WidgetId
        {
            // The ClientID serves both as the offline state key and as the prefix of the
            // client-side variables and inputs.
            get { return ClientID; }
        }

        public void setState(XmlElement clientState)
        {
            ActiveBizProc topAbp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
            // Event and bizProcId are read from the root element of the client document. The event
            // name is compared case-insensitively and the biz proc id exactly; any event other
            // than this biz proc's own select requests a refresh.
            string eventVal = clientState.OwnerDocument.DocumentElement.GetAttribute("event").ToLower();
            bool isSameBizProc = (clientState.OwnerDocument.DocumentElement.GetAttribute("bizProcId").CompareTo(topAbp.OfflineState.Id) == 0);
            if (eventVal.CompareTo("bizobjselected") == 0 && isSameBizProc)
            {
                m_mySelectEvent = true;
            } else
            {
                m_eventNeedsRefresh = true;
            }
        }

        public void getState(XmlElement clientState, string pageHtml)
        {
            if (m_eventNeedsRefresh)
                clientState.SetAttribute("refresh", "true");
        }

        public void processAjaxEvent(XmlElement eventInfo)
        {
            // Event names are case-sensitive here and match those raised by s_triggerScript and
            // s_refreshTriggerScript; other events are ignored.
            if (eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
            {
                string bizObjId = eventInfo.GetAttribute("value");
                processBizObjSelected(bizObjId);
            } else if (eventInfo.GetAttribute("event").CompareTo("bizObjRefresh") == 0)
            {
                ActiveBizProc topAbp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                if (topAbp != null)
                    topAbp.BizProc.updateBizObj(true);
            }
        }

        public bool CreateOnLoad
        {
            set { m_createOnLoad = value; }
        }


        public bool NeedToGenerateHtmlWithServerControls
        {
            get { return false; }
        }

        public bool IsPartOfParentAjaxControl
        {
            set { m_isPartOfParentAjaxControl = value; }
            get { return m_isPartOfParentAjaxControl; }
        }
        #endregion


        /// <summary>
        /// Escapes text for a single-quoted JavaScript literal inside a script block: &lt; and &gt;
        /// become \x3c and \x3e, so markup such as &lt;/script&gt; cannot close the block, and
        /// U+2028/U+2029 are escaped because JavaScript treats them as line terminators. For
        /// example, O'Neil becomes O\'Neil. A null input returns null.
        /// </summary>
        internal static string jsEscape(string s)
        {
            if (s == null)
                return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '<': sb.Append("\\x3c"); break;
                    case '>': sb.Append("\\x3e"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        protected void putOffline(string keyName, object val)
        {
            // The offline state is written only when a coordinator exists; the same key and value
            // are always passed to Cmn.callPropertySet.
            if (BPC != null)
                State.State.put(keyName, val);

            Cmn.callPropertySet(this, keyName, val);
        }

        protected object getOffline(string keyName)
        {
            // The offline value wins; when it is absent or null, or there is no coordinator,
            // Cmn.callPropertyGet supplies the value.
            object val = BPC == null ? null : State.State.get(keyName);
            if (val == null)
                val = Cmn.callPropertyGet(this, keyName);
            return val;
        }
    }
}
