using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.IO;

using Swaf;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.Xml;
using Swaf.Container;
using Swaf.Logging;

namespace Swaf.Gui.AspNet2 {
    /// <summary>
    /// Base for bizobj content user controls.
    /// </summary>
    public abstract class BaseBizObjUserControl : UserControl {
        protected IApplication m_app = Swaf.Application.currentApp;
        private static IClassFactory s_bizObjFieldFactory = null;
        protected bool m_createActiveOnLoad = true; // when this (active content control) is created, should it automatically create AND initialize the biz proc!?
        protected bool m_usingReadOnlyTemplate = false;
        protected Privileges m_editPriv = Privileges.ReadOnly;
        protected string m_editTemplate = null;
        protected string m_readOnlyTemplate = null;
        protected IDictionary m_styleClassNames = new Hashtable();
        private IBizObj m_currentBizObj;
        protected IMap m_basicLocalMacroValues;
        protected DictionaryStack m_localMacroValues;

        private BizObjSelectedInfo m_bizObjSelectedInfo = null;

        public BaseBizObjUserControl() {
        }

        public BaseBizObjUserControl(ActiveWidget widget)
            : base(widget) {
        }

        protected abstract IBizObj getBizObjFromControl(Control ctl, ref string baseCtlId);

        public event BizObjSelectedInfo BizObjSelected {
            add {
                // Lock-free add: combine into a new delegate and publish it only if no other
                // thread replaced the field meanwhile, otherwise retry with the value that won.
                BizObjSelectedInfo initialValue = m_bizObjSelectedInfo;
                BizObjSelectedInfo location;
                do {
                    location = initialValue;
                    BizObjSelectedInfo newValue = (BizObjSelectedInfo)BizObjSelectedInfo.Combine(location, value);
                    initialValue = Interlocked.CompareExchange<BizObjSelectedInfo>(ref m_bizObjSelectedInfo, newValue, location);
                } while ((object)initialValue != (object)location);
            }
            remove {
                // Same compare-and-swap loop as add, so a concurrent add and remove cannot lose
                // each other's change.
                BizObjSelectedInfo initialValue = m_bizObjSelectedInfo;
                BizObjSelectedInfo location;
                do {
                    location = initialValue;
                    BizObjSelectedInfo newValue = (BizObjSelectedInfo)BizObjSelectedInfo.Remove(location, value);
                    initialValue = Interlocked.CompareExchange<BizObjSelectedInfo>(ref m_bizObjSelectedInfo, newValue, location);
                } while ((object)initialValue != (object)location);
            }
        }

        public string Resolve(string sr) {
            return Swaf.Application.currentApp.resMgr.resolve(sr, LocalMacros);
        }
        public string ImageResolve(string sr) {
            string imageUrl = Swaf.Application.currentApp.resMgr.resolve(sr, LocalMacros);
            // A trailing "/" means the macro part of the path resolved to nothing, so the blank
            // image is used instead of a folder reference.
            if (imageUrl.EndsWith("/")) imageUrl = getBlankImageRef();
            return imageUrl;
        }

        /// <summary>
        /// This is usedful for when the page needs data straight from a bizobj field (which is sometimes the case).
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public string getBizObj(string fieldName) {
            object fieldValue = null;
            if (CurrentBizObj != null) fieldValue = CurrentBizObj[fieldName];
            return (fieldValue == null) ? "" : fieldValue.ToString();
        }

        protected string getBlankImageRef() {
            return "/images/blank.gif";
        }

        /// <summary>
        /// Subscribe to this if you need to be tell someone (whoever subscribes to this event) about when you're going away!
        /// (Basically this is done to provide a hook for the hosting biz proc).
        /// </summary>
        /// <param name="other">Control that is coming into existance</param>
        protected virtual void swappingOutExistingControl(BaseBizObjUserControl other) {
        }

        protected override void OnLoad(EventArgs e) {
            ActiveWidget widget = null;

            // A widget with no stored offline state is taken to have been created from the page
            // markup.
            bool createdFromPage = BPC.getWidgetOfflineState(WidgetId) == null;
            WidgetOfflineState localState = State;

            bool condition;
            condition = widget != null;
            if (!condition) {
                widget = new ActiveWidget(this, BPC, localState);
                widget.CreatedFromPage = createdFromPage;
                BPC.defineActiveWidget(widget);
            }

            // Values already kept in the widget state win over field defaults, so settings carry
            // across postbacks.
            condition = localState.State["m_editPriv"] is Privileges;
            if (condition) m_editPriv = (Privileges)localState.State["m_editPriv"];
            else localState.State["m_editPriv"] = m_editPriv;

            condition = localState.State["m_editTemplate"] != null;
            if (!condition) localState.State["m_editTemplate"] = m_editTemplate;

            condition = localState.State["m_readOnlyTemplate"] != null;
            if (!condition) localState.State["m_readOnlyTemplate"] = m_readOnlyTemplate;

            condition = localState.State["m_templateBizRule"] != null;
            if (!condition) localState.State["m_templateBizRule"] = m_templateBizRule;

            condition = localState.State["m_templateNameBizRule"] != null;
            if (!condition) localState.State["m_templateNameBizRule"] = m_templateNameBizRule;

            // The base macro map is stored in state once and reused later, with a fresh
            // DictionaryStack built around it.
            condition = State.State["m_basicLocalMacroValues"] != null;
            if (!condition) {
                condition = m_basicLocalMacroValues != null;
                if (!condition) m_basicLocalMacroValues = new FlexiMap();
                condition = m_localMacroValues != null;
                if (!condition) m_localMacroValues = new DictionaryStack(m_basicLocalMacroValues);
                State.State["m_basicLocalMacroValues"] = m_basicLocalMacroValues;
            } else {
                m_basicLocalMacroValues = (IMap)State.State["m_basicLocalMacroValues"];
                m_localMacroValues = new DictionaryStack(m_basicLocalMacroValues);
            }

            base.OnLoad(e);
        }

        protected override void OnUnload(EventArgs e) {
            base.OnUnload(e);

            DictionaryStack locals = (DictionaryStack)LocalMacros;
            // A count of exactly 3 is the layout CurrentBizObj builds (base macros, bizobj
            // wrapper, parent bizproc wrapper); the two per-request layers are dropped so only the
            // base map carries over.
            if (locals.Stack.Count == 3) { // cleaning this up.
                locals.Stack.RemoveRange(1, 2);
            }
        }


        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
        }

        public string styleClass(string name) {
            string ret = (string)m_styleClassNames[name];
            return (ret == null) ? "" : ret;
        }

        public void setClass(string className, string classValue) {
            m_styleClassNames[className] = classValue;
        }

        /// <summary>
        /// Use local macros when you want to assign variables that will only work for resolving
        /// strings in this control (and related sub controls).
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        protected void addLocalMacro(string keyName, object value) {
            LocalMacros[keyName] = value;
        }

        protected void bizObjSelected(IBizObj obj, string info) {
            if (m_bizObjSelectedInfo != null) m_bizObjSelectedInfo(this, obj, info);
        }

        public Object Macro(string name) {
            string val = LocalMacros[name] as string;
            // An unknown macro name returns the name itself.
            if (val == null) return name;
            return Swaf.Application.currentApp.resMgr.resolve(val, LocalMacros);
        }

        /// <summary>
        /// When setting the an item in this map, do it at the first level (not the top one -- as that one if for temp stuff).
        /// </summary>
        public IDictionary LocalMacros {
            get {
                bool condition = m_basicLocalMacroValues != null;
                // Lazily restores the base macro map from offline state, or creates an empty one.
                if (!condition) m_basicLocalMacroValues = (IMap)getOffline("m_basicLocalMacroValues");
                condition = m_basicLocalMacroValues != null;
                if (!condition) m_basicLocalMacroValues = new FlexiMap();
                condition = m_localMacroValues != null;
                if (!condition) m_localMacroValues = new DictionaryStack(m_basicLocalMacroValues);
                return m_localMacroValues;
            }
        }

        public override string ContentName {
            get {
                string contentName = null;
                // The read-only template is used at Read privilege or below, or when no edit
                // template exists; a null result falls back to the base content name.
                bool condition = ((int)EditPrivilege <= (int)Privileges.ReadOnly) || getOffline("m_editTemplate") == null;
                if (condition) {
                    contentName = (string)getOffline("m_readOnlyTemplate");
                    m_usingReadOnlyTemplate = Cmn.IsEmpty(contentName) == false;
                } else {
                    contentName = (string)getOffline("m_editTemplate");
                }

                condition = contentName == null;
                if (condition) contentName = base.ContentName;

                condition = contentName != null && contentName.Contains("$");
                // Names containing "$" are resolved against local macros on each call and are not
                // cached.
                if (condition) return m_app.resMgr.resolve(contentName, LocalMacros);
                return m_contentName = contentName;
            }
        }

        public Privileges EditPrivilege {
            get {
                return (Privileges)getOffline("m_editPriv");
            }
            set {
                putOffline("m_editPriv", value);
            }
        }

        /// <summary>
        /// Set this if none of the pages (not the control!) in existance have do yield the editing template for some reason!
        /// </summary>
        public virtual string ReadOnlyTemplate {
            get {
                return (string)getOffline("m_readOnlyTemplate");
            }
            set {
                putOffline("m_readOnlyTemplate", value);
            }
        }

        /// <summary>
        /// Set this if none of the pages (not the control!) in existance have do yield the editing template for some reason!
        /// </summary>
        public virtual string EditableTemplate {
            get {
                return (string)getOffline("m_editTemplate");
            }
            set {
                putOffline("m_editTemplate", value);
            }
        }

        public IBizObj CurrentBizObj {
            get { return m_currentBizObj; }
            protected set { // only accessible from within biz user controls
                m_currentBizObj = value;
                m_localMacroValues = (DictionaryStack)LocalMacros;
                m_localMacroValues["_controlId"] = WidgetId;

                bool condition = State == null || State.ParentBizProcIds.Count == 0;
                if (!condition) LocalMacros["Parent"] = State.ParentBizProcIds[0];

                // Stack slot 1 holds the current bizobj and slot 2 the first parent bizproc; if
                // those slots already exist they are replaced in place, so setting the bizobj
                // repeatedly does not grow the stack.
                condition = State == null || m_localMacroValues.Stack.Count < 2;
                if (!condition) {
                    m_localMacroValues.Stack[1] = new NameAddressSupportDictionaryWrapper(value);
                    condition = State.ParentBizProcIds.Count == 0;
                    if (!condition) {
                        condition = m_localMacroValues.Stack.Count <= 2;
                        if (!condition) m_localMacroValues.Stack[2] = new NameAddressSupportDictionaryWrapper(BPC.getActiveBizProc(State.ParentBizProcIds[0]));
                        else m_localMacroValues.Stack.Add(new NameAddressSupportDictionaryWrapper(BPC.getActiveBizProc(State.ParentBizProcIds[0])));
                    }
                } else {
                    // First assignment: the bizobj wrapper is pushed, then the parent bizproc
                    // wrapper, giving the slot 1 and slot 2 order relied on above and in OnUnload.
                    m_localMacroValues.Stack.Add(new NameAddressSupportDictionaryWrapper(value));
                    condition = State == null || State.ParentBizProcIds.Count == 0;
                    if (!condition) m_localMacroValues.Stack.Add(new NameAddressSupportDictionaryWrapper(BPC.getActiveBizProc(State.ParentBizProcIds[0])));
                }
            }
        }
        public virtual string CurrentBizObjTypeName {
            get {
                if (CurrentBizObj != null) return CurrentBizObj.type.Name;
                return "";
            }
        }

        public virtual bool HasEditPrivilege(string appFunction) {
            // Edit rights need Modify privilege or higher for the given app function.
            return (int)(m_app.securityMgr.currentPrincipal.getPrivilege(appFunction)) >= (int)Privileges.Edit;
        }

        public bool IsEmpty(string fieldName) {
            bool empty = true;
            if (CurrentBizObj != null) empty = Cmn.IsEmpty(CurrentBizObj[fieldName]);
            return empty;
        }


        /// <summary>
        /// This function make it easier to bind a bizobj field from the same bizobj to an HtmlContainerControl on your user control
        /// instead of having to call the next processField with the same name twice.  It is a shortcut.
        /// </summary>
        protected virtual void processField(string fieldName) {
            processField(fieldName, fieldName);
        }

        /// <summary>
        /// This function sets the bizobj field value to the specified control.  The control name doesn't have to be the same as the bizobj field name.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="ctlName"></param>
        protected virtual void processField(string fieldName, string ctlName) {
            Control ctl = FindControl(ctlName);
            if (ctl == null) return;
            processControl(ctl, fieldName);
        }

        /// <summary>
        /// This function sets the bizobj field value to the specified control.  The control name doesn't have to be the same as the bizobj field name.
        /// </summary>
        /// <param name="ctl"></param>
        protected virtual bool processControl(Control ctl) {
            return processControl(ctl, ctl.ID);
        }

        protected virtual bool isContainer(Control ctl) {
            return ctl.Controls.Count > 0;
        }

        private static string collapseDoubleSlashes(string url) {
            if (url.StartsWith("http:/", StringComparison.CurrentCultureIgnoreCase) || url.StartsWith("https:/", StringComparison.CurrentCultureIgnoreCase)) return url;
            return url.Replace("//", "/");
        }

        protected virtual string getProperBizObjFieldName(string fieldName) {
            // Control IDs cannot hold spaces or "$", so "___" stands for a space and "__" for "$";
            // e.g. "a__x_b" becomes "a$x_b", is resolved as a macro, and then "_" becomes "."
            // giving a dotted field address.
            string macroFieldName = fieldName.Replace("___", " ").Replace("__", "$");
            // Macro resolution runs only when a substitution happened, detected by the length
            // change (each replacement shortens the string).
            if (macroFieldName.Length != fieldName.Length) fieldName = Swaf.Application.currentApp.resMgr.resolve(macroFieldName, LocalMacros);
            fieldName = fieldName.Replace('_', '.');
            return fieldName;
        }

        /// <summary>
        /// This function looks at the fieldname and if the fieldname is "_" then it links this control to 
        /// the bizobj given.  This is especially handy when using ContentFlashPanels to toggle different bizobj controls!
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="fieldName"></param>
        protected virtual bool processControl(Control ctl, string fieldName) {
            Debug.Assert(m_currentBizObj != null);
            Debug.Assert(ctl != null);

            string fieldVal = null;
            bool somethingWasBound = true;
            try {
                // Children are bound first, each under its own ID, before this control itself is
                // bound by fieldName.
                if (isContainer(ctl)) {
                    foreach (Control child in ctl.Controls)
                        if (child.ID != "" && child.ID != null) processControl(child, child.ID);
                }

                if (fieldName != null && fieldName != "") {
                    fieldName = getProperBizObjFieldName(fieldName);
                    object fld = null;

                    if (m_currentBizObj.containsField(fieldName)) {
                        fld = m_currentBizObj[fieldName];
                        fieldVal = (fld == null) ? "" : fld.ToString();
                    }

                    // When the field exists or the control is a button, values are pushed into the
                    // control; otherwise the else branch only resolves macros in the control's own
                    // attributes and always reports nothing bound.
                    if (processControl(m_currentBizObj, ctl, fieldName, ref fieldVal)) { // fieldval is passed by ref to this function so it can be modified.
                        if (ctl is ITextControl) {
                            ITextControl txtCtl = (ITextControl)ctl;
                            string format = txtCtl.Text;
                            // A non-empty Text on a text control holding a DateTime field is used
                            // as the date format string, e.g. Text "yyyy-MM-dd" shows 2010-03-05.
                            if (format != "" && fld is DateTime) {
                                DateTime dt = (DateTime)fld;
                                txtCtl.Text = dt.ToString(format);

                            } else {
                                // Password boxes do not render Text back to the browser, so the
                                // value is written to the value attribute instead.
                                if (ctl is TextBox && ((TextBox)ctl).TextMode == TextBoxMode.Password) {
                                    ((TextBox)ctl).Attributes.Add("value", fieldVal);
                                } else {
                                    txtCtl.Text = resolve(ctl, "text", fieldVal);
                                }
                            }
                            if (ctl is ReadOnlyText) {
                                ReadOnlyText txt = (ReadOnlyText)ctl;
                                // Unless editing is turned off with Never, the editing mode
                                // follows the edit privilege: above Read it is Editable, otherwise
                                // Replaceable.
                                if (txt.ContentEditable != ReadOnlyText.EditOption.Never) txt.ContentEditable = (((int)m_editPriv) > (int)Privileges.ReadOnly ?
                                    ReadOnlyText.EditOption.Editable : ReadOnlyText.EditOption.ReadOnly
                                );
                                if (Cmn.IsEmpty(txt.NavigateUrl) == false) txt.NavigateUrl = resolve(ctl, "navigateurl", fieldVal);
                            }
                        } else if (ctl is IButtonControl) {
                            IButtonControl buttonCtl = (IButtonControl)ctl;
                            buttonCtl.Click += new EventHandler(this.BizObjField_Click);

                            if (ctl is ImageButton) {
                                Swaf.Application.currentApp.Log.println(LoggingLevels.Low, "IButton imageUrl starting fieldVal = '{0}'", fieldVal);
                                ImageButton btn = (ImageButton)ctl;
                                if (Cmn.IsEmpty(fieldVal) || fieldVal.EndsWith("/"))
                                    btn.ImageUrl = "";
                                else
                                    btn.ImageUrl = collapseDoubleSlashes(resolve(ctl, "imageurl", fieldVal));
                            } else
                                buttonCtl.Text = resolve(ctl, "text", fieldVal);

                            if (ctl is ActionButton) {
                                ((ActionButton)buttonCtl).TriggerParam = resolve(ctl, "triggerparam", null);
                                ((ActionButton)buttonCtl).Actions = resolve(ctl, "actions", ((ActionButton)buttonCtl).Actions);
                            }
                        } else if (ctl is Image) {
                            Swaf.Application.currentApp.Log.println(LoggingLevels.Low, "Image imageUrl starting fieldVal = '{0}'", fieldVal);
                            Image img = (Image)ctl;
                            string imageUrl = resolve(ctl, "imageurl", fieldVal);
                            imageUrl = collapseDoubleSlashes(imageUrl); // don't do this to http:// references!
                            // A resolved image URL that is empty or ends in "/" (a path whose
                            // macro resolved to nothing) falls back to the blank image rather than
                            // rendering a broken link.
                            if (Cmn.IsEmpty(imageUrl) || imageUrl.EndsWith("/"))
                                img.ImageUrl = getBlankImageRef();
                            else
                                img.ImageUrl = imageUrl;
                        } else if (ctl is CheckBox) {
                            CheckBox chxBox = (CheckBox)ctl;
                            // The checkbox that caused this postback keeps its posted state so the
                            // user's click is not overwritten by the stored field value.
                            if (ctl.UniqueID != Page.Request.Form["__EVENTTARGET"]) {
                                if (fieldVal == "True" && !chxBox.Checked) chxBox.Checked = true;
                                else if (fieldVal == "False" && chxBox.Checked) chxBox.Checked = false;
                            }
                            if (chxBox.AutoPostBack) chxBox.CheckedChanged += new EventHandler(this.BizObjField_Click);
                        } else if (ctl is HyperLink) {
                            BasePage basePage = Page as BasePage;
                            HyperLink link = (HyperLink)ctl;
                            string nav = resolve(ctl, "navigateurl", fieldVal);
                            if (basePage != null) nav = basePage.processUrl(nav);
                            link.NavigateUrl = nav;
                            string imageUrl = resolve(ctl, "imageurl", link.ImageUrl);
                            imageUrl = collapseDoubleSlashes(imageUrl); // don't do this to http:// references!
                            link.ImageUrl = imageUrl;
                            if (link.Attributes["onclick"] != null) link.Attributes["onclick"] = m_app.resMgr.resolve(link.Attributes["onclick"], LocalMacros);
                            if (link.ImageUrl.EndsWith("/")) link.ImageUrl = "";
                            link.Text = resolve(ctl, "text", fieldVal);
                            link.ToolTip = resolve(ctl, "tooltip", link.ToolTip);
                        } else if (ctl is DropDownList) {
                            DropDownList ddl = (DropDownList)ctl;
                            // The item is selected only when a matching value exists; otherwise
                            // the current selection is kept.
                            ListItem li = ddl.Items.FindByValue(fieldVal);
                            if (li != null) {
                                for (int i = 0; i < ddl.Items.Count; i++)
                                    if (ddl.Items[i].Value.Equals(fieldVal)) {
                                        ddl.SelectedIndex = i;
                                        break;
                                    }
                            }
                        } else if (ctl is IBizObjListDisplay) {
                            ((IBizObjListDisplay)ctl).SelectedBizObjKeyValue = fld;
                        } else if (ctl.GetType().FullName == "FredCK.FCKeditorV2.FCKeditor") {
                            Cmn.callPropertySet(ctl, "Value", resolve(ctl, "value", fieldVal));
                        } else if (ctl.GetType().FullName == "Alronia.Gui.AspNet.DropDownCalendar") {
                            Cmn.callPropertySet(ctl, "Text", resolve(ctl, "text", fieldVal));
                        } else if (ctl is HiddenField) {
                            ((HiddenField)ctl).Value = fieldVal;
                        } else somethingWasBound = false;
                    } else {
                        if (ctl is HyperLink) {
                            HyperLink link = (HyperLink)ctl;
                            BasePage basePage = Page as BasePage;
                            string nav = resolve(ctl, "navigateurl", link.NavigateUrl);
                            if (basePage != null) nav = basePage.processUrl(nav);
                            link.NavigateUrl = nav;
                            link.Text = m_app.resMgr.resolve(link.Text, LocalMacros);
                            if (link.Attributes["onclick"] != null) link.Attributes["onclick"] = m_app.resMgr.resolve(link.Attributes["onclick"], LocalMacros);
                            link.ImageUrl = collapseDoubleSlashes(resolve(ctl, "imageurl", link.ImageUrl));
                        } else if (ctl is HtmlButton) {
                            HtmlButton htmlBtn = (HtmlButton)ctl;
                            htmlBtn.Attributes["onclick"] = m_app.resMgr.resolve(htmlBtn.Attributes["onclick"], LocalMacros);
                        } else if (ctl is HtmlControl) {
                            HtmlControl htmlCtl = (HtmlControl)ctl;
                            htmlCtl.Style[HtmlTextWriterStyle.BackgroundImage] = m_app.resMgr.resolve(htmlCtl.Style[HtmlTextWriterStyle.BackgroundImage], LocalMacros);
                        } else if (ctl is IButtonControl) {
                            IButtonControl buttonCtl = (IButtonControl)ctl;
                            buttonCtl.Click += new EventHandler(this.BizObjField_Click);

                            if (ctl is ImageButton) {
                                Image img = (Image)ctl;
                                if (fieldVal == null || fieldVal.Length == 0)
                                    img.Visible = false;
                                else
                                    img.ImageUrl = collapseDoubleSlashes(resolve(ctl, "imageurl", null));
                            } else
                                buttonCtl.Text = resolve(ctl, "text", null);
                        } else if (ctl is DivLayers) {
                            if (Cmn.IsEmpty(ctl.SkinID)) {
                                string layerVal = resolve(ctl, "cssclass", null);
                                if (layerVal != null) Cmn.callPropertySet(ctl, "CssClass", layerVal);
                                layerVal = resolve(ctl, "numlayers", null);
                                if (layerVal != null) Cmn.callPropertySet(ctl, "NumLayers", layerVal);
                            }
                        } else if (ctl is BizProc) {
                            BizProc proc = (BizProc)ctl;
                            proc.setupState(m_app.resMgr.resolve(proc.OrigionalInnerState, LocalMacros));
                        } else if (ctl is ComplexBizObjListDisplay) {
                            ComplexBizObjListDisplay listDisplay = (ComplexBizObjListDisplay)ctl;
                            DictionaryStack listMacros = listDisplay.LocalMacros as DictionaryStack;
                            IDictionary origMacros = null;
                            // The unresolved list macros are saved in the list's state under
                            // "_cmacs" on first use, so each request resolves from the originals
                            // rather than from already resolved values.
                            if (listDisplay.State.State.containsField("_cmacs"))
                                origMacros = listDisplay.State.State["_cmacs"] as IDictionary;
                            else {
                                origMacros = listMacros.Stack[0];
                                listDisplay.State.State["_cmacs"] = origMacros;
                            }
                            FlexiMap resolvedMacros = new FlexiMap();
                            foreach (DictionaryEntry entry in origMacros)
                                resolvedMacros[entry.Key] = m_app.resMgr.resolve(entry.Value.ToString(), LocalMacros).Replace("$#", "$");
                            listMacros.Stack[0] = resolvedMacros;
                        } else if (ctl.GetType().FullName == "Articles.Gui.AspNet.StandAloneArticleListDisplay") {
                            Cmn.callPropertySet(ctl, "PID", resolve(ctl, "pid", null));
                        }
                        somethingWasBound = false;
                    }
                } else somethingWasBound = false;
            } catch { // exception if no bind
                somethingWasBound = false;
            }

            return somethingWasBound;
        }

        /// <summary>
        /// This must be called to make the styles on all the children work out.  Call the base as well or they won't work.
        /// </summary>
        /// <param name="child"></param>
        protected internal override void processChildSkinId(Control child) {
            if (child is DivLayers) {
                Cmn.callPropertySet(child, "SkinID", resolve(child, "skinid", null));
                child.ApplyStyleSheetSkin(this.Page);
            }
        }

        protected void updateBizObjField(string controlAndBizObjFieldName) {
            updateBizObjField(FindControl(controlAndBizObjFieldName));
        }

        protected void updateBizObjField(string ctlName, string bizObjFieldName) {
            updateBizObjField(FindControl(ctlName), bizObjFieldName);
        }

        protected void updateBizObjField(Control ctl) {
            string fieldName = ctl.ID;
            if (fieldName == null) fieldName = "";
            // IDs starting with "_" keep their underscores; otherwise "_" stands for "." in a
            // dotted field address.
            if (fieldName.Length > 0 && fieldName[0] != '_') fieldName = fieldName.Replace('_', '.');
            updateBizObjField(ctl, fieldName);
        }

        protected void updateBizObjField(Control ctl, string fieldName) {
            if (ctl == null) return;

            BizObjField fieldDef = null;
            try {
                if (isContainer(ctl)) {
                    foreach (Control child in ctl.Controls)
                        if (child.ID != "" && child.ID != null) updateBizObjField(child);
                }

                // The subclass can redirect to a different bizobj and rewrite fieldName through
                // the ref parameter.
                IBizObj obj = getBizObjFromControl(ctl, ref fieldName);
                if (obj == null) return;

                // A multi-part address whose type has no direct definition is looked up on the
                // bizobj reached by all but the last part.
                bool isSingleName = NameAddress.isSingleAddress(fieldName);
                fieldDef = isSingleName ? obj.type.getField(fieldName, false) as BizObjField : null;
                if (fieldDef == null && !isSingleName) {
                    object fieldValue = obj[NameAddress.getAllButLast(fieldName)]; // this is why call oAddress (AddressOfObject) from the naming cotnainer!!
                    if (fieldValue is IBizObj) fieldDef = ((IBizObj)fieldValue).type.getField(NameAddress.getLastAddress(fieldName), false) as BizObjField;
                }
                if (fieldDef == null) return;
                object newVal = null;
                bool unchanged;
                // Nothing is written when the control is excluded from write-back or yields null,
                // so a null control value never clears a field.
                if (processBizObjFieldFromControl(obj, fieldDef, ctl) && (newVal = getControlValueForBizObjField(ctl, fieldDef, obj, fieldName, false)) != null)
                    unchanged = newVal.Equals(obj[fieldName]);
                else unchanged = true;
                if (!unchanged) updateBizObj(obj, fieldName, newVal);
            } catch (Exception e) {
                // A control that names no field is passed over; a field that can't take the control's value is logged.
                if (fieldDef != null) Swaf.Application.globalApp.Log.write("Unable to update bizobj field '{0}' from control '{1}': {2}", fieldName, ctl.ID, e);
            }
        }

        protected virtual void updateBizObj(IBizObj bizObj, string fieldName, object newVal) {
            object oldVal = bizObj[fieldName];
            // Assigns only on a real change, so setting null over null or an equal value never
            // marks the bizobj as modified.
            if ((oldVal == null && newVal != null) || (oldVal != null && oldVal.Equals(newVal) == false))
                bizObj[fieldName] = newVal;
        }

        protected virtual object getControlValueForBizObjField(Control ctl, BizObjField fldDef, IBizObj obj, string fullFieldName, bool convertType) {
            object retVal = null;

            if (ctl is ITextControl) {
                if (ctl is TextBox && ((TextBox)ctl).TextMode == TextBoxMode.Password)
                    retVal = ((TextBox)ctl).Attributes["value"];
                // A password box falls back to Text when the value attribute is empty.
                if (Cmn.IsEmpty(retVal)) retVal = ((ITextControl)ctl).Text;
            } else if (ctl is CheckBox) {
                retVal = ((CheckBox)ctl).Checked;
            } else if (ctl.GetType().FullName == "FreeTextBoxControls.FreeTextBox" || ctl.GetType().FullName == "Alronia.Gui.AspNet.Ajax.CkEditor") {
                retVal = Cmn.callPropertyGet(ctl, "Text");
            } else if (ctl.GetType().FullName == "FredCK.FCKeditorV2.FCKeditor") {
                retVal = Cmn.callPropertyGet(ctl, "Value");
            } else if (ctl is DropDownList) {
                retVal = ((DropDownList)ctl).SelectedValue;
            } else if (ctl is HiddenField) {
                retVal = ((HiddenField)ctl).Value;
            } else if (ctl is Image) {
                retVal = ((Image)ctl).ImageUrl;
            } else if (ctl is HtmlInputFile) {
                HtmlInputFile file = (HtmlInputFile)ctl;
                if (!Cmn.IsEmpty(file.PostedFile.FileName)) {
                    // An upload is stored straight into a FileSysFile bizobj, or wrapped in a new
                    // FileSysFile whose "data" holds the stream and whose "name" is the file name
                    // without its path.
                    IBizObj fileObj = (obj.type.Name.CompareTo("FileSysFile") == 0) ? obj : m_app.bizObjMgr.create("FileSysFile");
                    FileInfo finfo = new FileInfo(file.PostedFile.FileName);
                    fileObj["name"] = finfo.Name;

                    retVal = new Swaf.Binary(file.PostedFile.InputStream, false);
                    if (fileObj != obj) {
                        fileObj["data"] = retVal;
                        retVal = fileObj;
                    }
                }
            } else if (ctl.GetType().FullName == "Alronia.Gui.AspNet.DropDownCalendar") {
                retVal = Cmn.callPropertyGet(ctl, "Text");
            } else if (ctl is HyperLink) {
                retVal = ((HyperLink)ctl).NavigateUrl;
            }

            if (convertType && retVal != null && fldDef != null) retVal = createPlatformTypeInstance(fldDef, retVal);
            return retVal;
        }

        /// <summary>
        /// If the value cannot be resolved with the library of resources in the current app, return the default value resolved with the supplied datasource (IDictionary)
        /// </summary>
        /// <param name="ctl"></param>
        /// <param name="fldName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        protected virtual string resolve(Control ctl, string fldName, object defaultValue) {
            string ret = null;
            // Controls with recorded original values resolve from those, so macros are re-resolved
            // each request instead of from already replaced text.
            IDictionary fldNameToStrVal = OrigionalControls[ctl.ID] as IDictionary;
            if (fldNameToStrVal == null) {
                object val = Cmn.callPropertyGet(ctl, fldName, false);
                if (!Cmn.IsEmpty(val)) {
                    ret = lastResolve(val.ToString());
                    return ret;
                }
            }

            // if setters aren't constructed for the property being resolved (from a Dictionary data source) then they return null.
            ret = (fldNameToStrVal == null) ? defaultValue as string : fldNameToStrVal[fldName] as string;
            if (ret != null && ret.Length > 0)
                ret = lastResolve(ret);
            // When the original value was a macro and resolved to something else, or no default
            // was given, the resolved text is returned.
            if (fldNameToStrVal != null && (ret != fldNameToStrVal[fldName] as string || defaultValue == null)) defaultValue = ret; // this is if it was prefilled with a macro, in which case it needs to be re-copied.
            return (defaultValue == null) ? null : defaultValue.ToString();
        }

        protected virtual string lastResolve(string val) {
            val = m_app.resMgr.resolve(val, LocalMacros);
            // A value containing "$#" gets a second pass after "$#" becomes "$", allowing a macro
            // to produce another macro.
            if (val.Contains("$#")) return m_app.resMgr.resolve(val.Replace("$#", "$"), LocalMacros);
            return val;
        }

        /// <summary>
        /// This is a handler for sinking the Click event from various bizobj controls (IButtonControls including LinkButton, ImageButton, and Button).
        /// </summary>
        /// 
        protected void BizObjField_Click(Object sender, EventArgs e) {
            string fieldName = null;
            IBizObj obj = getBizObjFromControl(sender as Control, ref fieldName);
            if (obj != null) {
                // The selected key is kept in view state so it is known on later postbacks.
                ViewState["sid"] = obj.KeyValue; // record this for subsiquent page visits.

                if (m_bizObjSelectedInfo != null) m_bizObjSelectedInfo(this, obj, fieldName);
            }
        }

        /// <summary>
        /// This function just determines if the input control <ctr> should try to be updated/bound to the <obj> and its <fieldName>
        /// (i.e. if field or control is: readonly, an image (<img>), just text output more generally, or has special meaning (some IButtonControl hooked up with a command name other than edit), then
        /// return false).  In this function we look at the truthness of the field value in that case as well. Basically it takes the value
        /// unless its empty, it happens to be that the fieldname was a valid field name in the bizobj (well a control could put an h_ in
        /// front of the field name so a HiddenField is bound), or it was a button-type control.
        /// obj - this is the bizobject that the filedName references
        /// ctl - the current control source that we are trying to bind
        /// fieldName - the dot-notation name of the field that will eventually get bound to the HtmlTextWriter
        /// fieldVal - we look at the value for the <fieldName> from the <obj> to decide whether or not to bind it.
        /// </summary>
        protected virtual bool processControl(IBizObj obj, Control ctl, string fldName, ref string fldValue) {
            // A field whose value is null or empty still binds; buttons always bind so their click
            // handler is attached.
            return obj.containsField(fldName) || ctl is IButtonControl; // don't check for belonging to a null or empty field -- it is still OK to bind!
        }

        protected virtual bool processBizObjFieldFromControl(IBizObj obj, IBizObjField fld, Control ctl) {
            // Images and read-only text are display only and are never written back.
            return !(ctl is Image || ctl is ReadOnlyText);
        }

        /// <summary>
        /// Override in base to create different classfactory
        /// </summary>
        public static IClassFactory BizObjFieldFactory {
            get {
                if (s_bizObjFieldFactory == null) s_bizObjFieldFactory = Swaf.Application.currentApp.factories["BizObjBizFieldTypes"];
                return s_bizObjFieldFactory;
            }
        }


        protected object createPlatformTypeInstance(BizObjField field, object val) {
            try {
                // A value already of the field's platform type is returned unchanged; an empty
                // string on a simple field yields the factory default.
                if (val != null && val.GetType() == field.PlatformType) return val;
                if (field.BizType == BizFieldType.NetClass) {
                    if (val != null) {
                        if (val is String && ((string)val).Length == 0) val = BizObjFieldFactory.createFromNickName(field.FactoryType);
                        else val = BizObjFieldFactory.createFromNickName(field.FactoryType, val);
                    }
                } else if (field.BizType == BizFieldType.BizObj) {
                    IBizObjDefinition def = Swaf.Application.globalApp.bizObjMgr.getDefinition(field.FactoryType);
                    if (def != null) {
                        XmlTextReader xmlReader = new XmlTextReader(new StringReader(val.ToString()));
                        xmlReader.MoveToContent();
                        val = Swaf.BizObj.basic.FullBizObj.createInstance(def.Name, def, xmlReader);
                    }
                } else if (field.BizType == BizFieldType.BizObjList) {
                    XmlTextReader xmlReader = new XmlTextReader(new StringReader(val.ToString()));
                    xmlReader.MoveToContent();
                    val = Swaf.BizObj.basic.FullBizObjList.createInstance(null, null, xmlReader);
                }
            } catch {
                Swaf.Application.globalApp.Log.write(string.Format("Unable to convert a '{0}' to a '{1}' for bizobj field '{2}.{3}'", val == null ? "null" : val.GetType().Name, field.PlatformType.Name, field.Parent.Name, field.Name));
            }
            return val;
        }

        protected override void AddParsedSubObject(object obj) {
            LiteralControl litObj = (LiteralControl)obj;
            // Markup text inside the control tag is read as XML and becomes the base local macro
            // map; blank text leaves the macros untouched.
            if (litObj.Text.Trim().Length > 0) {
                XmlDocument doc1 = new XmlDocument();
                doc1.LoadXml(litObj.Text);
                m_basicLocalMacroValues = new FlexiMap(doc1.DocumentElement);
                m_localMacroValues = new DictionaryStack(new NameAddressSupportDictionaryWrapper(m_basicLocalMacroValues));
            }
        }
    }
}
