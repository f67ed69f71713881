/*
 * Renders a div around its child controls and shows or hides it depending on whether the parent
 * business processes accept the configured child visibility type. It also registers itself with
 * the page's BizProcCoordinator as an active widget. ChildVisibility and ParentBizProcIds go
 * through putOffline/getOffline into a WidgetOfflineState keyed by the client id, which the State
 * getter creates on first access. Without a coordinator, as at design time, values are read
 * through Cmn.callPropertyGet instead. The same IsVisble check drives both full-page rendering and
 * the jQuery show/hide script returned for Ajax updates.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Container;

namespace Alronia.Gui.AspNet.Pelvoto2 {
    [ParseChildren(false)]
    [System.Web.UI.Themeable(true)]
    public class DivLayers : Swaf.Gui.AspNet2.DivLayers, IPelvotoClientControl, IWidget {
        public DivLayers() { }
        public DivLayers(ActiveWidget widget) {
            this.ID = widget.State.Id;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (BPC == null)
                return;

            ActiveWidget aw = null;
            // This must be computed before State is read, because the State getter creates missing
            // offline state. CreatedFromPage is therefore true only when no state existed for this
            // widget id before this load.
            bool usedFromState = BPC.getWidgetOfflineState(WidgetId) != null;
            WidgetOfflineState myState = State;
            if (aw == null) {
                aw = new ActiveWidget(this, BPC, myState);
                aw.CreatedFromPage = !usedFromState;
                BPC.defineActiveWidget(aw);
            }

            // Seeds the field default only when nothing is stored yet, so a value restored from
            // earlier requests or set through the property is kept.
            if (State.State["m_childVisibility"] == null)
                State.State["m_childVisibility"] = m_childVisibility;
        }

        protected string m_parentBizProcIds;
        protected BizProcWidgetType m_childVisibility = BizProcWidgetType.All;

        #region IBizProcWidget Members

        public BizProcWidgetType ChildVisibility {
            // When the stored entry is null, getOffline falls back to Cmn.callPropertyGet with the
            // field name, and the result is unboxed to BizProcWidgetType.
            get { return (BizProcWidgetType)getOffline("m_childVisibility"); }
            set { putOffline("m_childVisibility", value); }
        }

        #endregion

        protected override void Render(HtmlTextWriter writer) {
            string show = "";
            if (!IsVisble)
                show = "style='display:none;'";
            // The div id is WidgetId, the client id, which is the same id the script from getState
            // targets. display:none is added when IsVisble is false.
            writer.Write(string.Format("<div id='{0}' {1}>", WidgetId, show));
            base.Render(writer);
            writer.Write("</div>");
        }

        #region IPelvotoClientControl Members

        public bool CreateOnLoad {
            set { }
        }

        public void setState(System.Xml.XmlElement clientState) {
        }

        /// <summary>
        /// Stays true when ChildVisibility is All or the id list is empty. Otherwise each parent id
        /// with an active business process is asked in turn, and the loop stops at the first one
        /// that rejects the type. Ids with no active process are skipped.
        /// </summary>
        protected bool IsVisble {
            get {
                bool isVisible = true;
                if (ChildVisibility != BizProcWidgetType.All) {
                    List<string> bizProcIds = State.ParentBizProcIds;
                    foreach (string bpid in bizProcIds) {
                        ActiveBizProc pbizProc = BPC.getActiveBizProc(bpid);
                        if (pbizProc != null)
                             isVisible = pbizProc.BizProc.IsChildTypeVisible(ChildVisibility);
                        if (!isVisible)
                            break;
                    }
                }
                return isVisible;
            }
        }

        // pageHtml is only for ajax, xmlTlcState is only for normal html rendering
        public void getState(System.Xml.XmlElement clientState, string pageHtml) {
            clientState.SetAttribute("independent", "true");
            // For example, a visible control with client id 'lay1' produces "$('#lay1').show();".
            // No HTML is sent, so the client only toggles the existing div.
            clientState.SetAttribute("script", string.Format("$('#{0}').{1}();", WidgetId, IsVisble ? "show" : "hide"));
        }

        public void processAjaxEvent(System.Xml.XmlElement eventInfo) { }

        public bool NeedToGenerateHtmlWithServerControls { get { return false; } }

        #endregion

        #region IBizProcWidget Members


        public BizProcWidgetType BizProcWidgetType {
            get { return BizProcWidgetType.All; }
            set { }
        }

        public string ParentBizProcIds {
            get { return (string)getOffline("m_parentBizProcIds"); }
            set { putOffline("m_parentBizProcIds", value); }
        }

        public string WidgetId {
            get { return this.ClientID; }
        }

        #endregion

        protected void putOffline(string keyName, object val) {
            // Without a coordinator nothing is stored, but the value is still passed to
            // Cmn.callPropertySet under the same key name.
            if (BPC != null)
                State.State[keyName] = val;
            Cmn.callPropertySet(this, keyName, val);
        }

        protected object getOffline(string keyName) {
            // A stored null is treated like a missing entry and falls through to
            // Cmn.callPropertyGet.
            object val = (BPC == null) ? null : State.State[keyName];
            if (val == null)
                val = Cmn.callPropertyGet(this, keyName);
            return val;
        }

        protected BizProcCoordinator BPC {
            get {
                // Returns null for pages that do not implement IPage, and every offline-state
                // helper checks for that null.
                if (!(Page is IPage))
                    return null; // for design time only
                return ((IPage)Page).BPC;
            }
        }

        protected WidgetOfflineState State {
            get {
                // Returns null when there is no coordinator. Otherwise a missing state is created
                // from the raw m_parentBizProcIds string and this widget type, registered, and
                // returned.
                WidgetOfflineState wos = (BPC == null) ? null : BPC.getWidgetOfflineState(WidgetId);
                if (wos == null && BPC != null) {
                    BPC.addWidgetOfflineState(wos = new WidgetOfflineState(WidgetId, this.GetType().AssemblyQualifiedName));
                    wos.setParentBizProcIds(m_parentBizProcIds);
                    wos.BizProcWidgetType = this.BizProcWidgetType;
                }
                return wos;
            }
        }
    }
}
