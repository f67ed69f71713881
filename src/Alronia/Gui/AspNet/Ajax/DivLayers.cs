using System;
using System.Web.UI;
using System.Xml;

using Swaf;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Ajax
{
    // The type of DivLayers we want to works with Pelvoto Ajax Framework
    // Series of layers that can be turned on and off visibly to user
    // based on bizProc events
    // and they participate in the widget state for when page redirect occurs
    [ParseChildren( false )]
    [Themeable (true)]
    public class DivLayers : Swaf.Gui.AspNet2.DivLayers, IAjaxClientControl, IWidget
    {
        /// <summary>
        /// Div layers shown or hidden by the parent bizproc state, kept in the widget offline state
        /// so they survive a page redirect.
        /// </summary>
        public DivLayers () : base () { }
        public DivLayers (ActiveWidget widget)
        {
            ID = widget.State.Id;
        }

        #region IWidget
        protected string m_parentBizProcIds = null;

        protected Swaf.Gui.BizProcWidgetType m_childVisibility = Swaf.Gui.BizProcWidgetType.All;

        protected override void OnLoad (EventArgs e)
        {
            base.OnLoad (e);
            if (BPC == null)
                return;
			ActiveWidget myWidget = null;
			// Checked before State is read, because reading State creates the offline state when
			// none exists.
			bool isNew = ( BPC.getWidgetOfflineState ( WidgetId ) == null );
            WidgetOfflineState state = State;
			if (myWidget == null)
			{
                myWidget = new ActiveWidget (this, BPC, state);
				// A widget whose state existed already is flagged as coming from the page.
				myWidget.CreatedFromPage = ! isNew;
                BPC.defineActiveWidget (myWidget);
			}

            // The default visibility is stored only once, so a value already saved in the offline
            // state is kept.
            if (State.State.get("m_childVisibility") == null)
                State.State.put("m_childVisibility", m_childVisibility);
		}
        #endregion

        public bool IsPartOfParentAjaxControl
        {
            get { return m_isPartOfParentAjaxControl; }
            set { m_isPartOfParentAjaxControl = value; }
        }
        protected bool m_isPartOfParentAjaxControl = false;

        public BizProcWidgetType ChildVisibility {
            // Read from offline state first, falling back to the property when there is no
            // coordinator or no stored value.
            get { return (BizProcWidgetType) getOffline("m_childVisibility"); }
            set { putOffline("m_childVisibility", value); }
        }

        protected override void Render ( HtmlTextWriter writer )
        {
            string style = "";
            // Hidden layers are still rendered so client script can show them later.
            if (!IsVisble) style = "style='display:none;'";
            writer.Write(string.Format("<div id='{0}' {1}>", WidgetId, style));
            base.Render(writer);
            writer.Write("</div>");
        }

        #region IActive
        // IActive interface from Alronia.Gui.AspNet.Ajax
        public bool CreateOnLoad
        {
            set { }
        }
        #endregion

        #region IClientState
        // IClientState interface
        public void setState (XmlElement clientState) { /* Our Init script always uses current BizObj state from server, so nothing */ }

        protected bool IsVisble
        {
            get
            {
                bool isVisible = true;
                // AMBIGUOUS means always visible; otherwise each parent bizproc that exists must
                // allow the child type, and the loop stops at the first one that refuses.
                if (ChildVisibility != BizProcWidgetType.All)
                {
                    foreach (string parentId in State.ParentBizProcIds)
                    {
                        ActiveBizProc aBP = BPC.getActiveBizProc(parentId);
                        if (aBP != null)
                            isVisible = aBP.BizProc.IsChildTypeVisible(ChildVisibility);
                        // Bail one at a time when one fails
                        if (!isVisible) break;
                    }
                }
                return isVisible;
            }
        }
        // Render within DIV instead of Label because it's display is needed in Throbber standby
        // and current AjaxServer PageBlock code does not know anything about Label control
        public void getState(XmlElement clientState, string pageHtml)
        {
            // Could eliminate any clientState state for this control, since it never changes,
            // but we're not at the point yet where Ajax controls subsequent rendering can be
            // eliminated from AjaxCore UpdatePageViewHtml based on an attribute on the
            // control element.
            clientState.SetAttribute("independent", "true");
            // Sends a jQuery show or hide call matching the current visibility.
            clientState.SetAttribute("script", string.Format("$('#{0}').{1}();", WidgetId,
                IsVisble ? "show" : "hide"));
        }

        // IAjaxServerControl interface
        public void processAjaxEvent(XmlElement eventInfo)
        {
            //Nothing
        }

        // Asynchronous item needs to return true here
        public bool NeedToGenerateHtmlWithServerControls { get { return false; } }
        #endregion

        #region IWidget Members

        public Swaf.Gui.BizProcWidgetType BizProcWidgetType
        {
            // Always AMBIGUOUS; set values are ignored.
            get { return Swaf.Gui.BizProcWidgetType.All; }
            set { }
        }

        public string ParentBizProcIds
        {
            get { return (string) getOffline ("m_parentBizProcIds"); }
            set { putOffline("m_parentBizProcIds", value); }
        }

        public string WidgetId
        {
            get { return ClientID; }
        }

        #endregion

        protected void putOffline (string keyName, object val)
        {
            if (BPC != null)
                State.State.put(keyName, val);
            Cmn.callPropertySet (this, keyName, val);
        }
        protected object getOffline (string keyName)
        {
            object val = ((BPC == null) ? null : State.State.get(keyName));
            if (val == null)
                val = Cmn.callPropertyGet (this, keyName);
            return val;
        }

        protected BizProcCoordinator BPC
        {
            // Null when the page is not an IPage, and callers then work without offline state.
            get { return ( Page is IPage ) ? ( ( IPage ) Page).BPC : null; }
        }

        protected WidgetOfflineState State
        {
            get
            {
                WidgetOfflineState state = (BPC == null) ? null : BPC.getWidgetOfflineState (WidgetId);
                if (state == null && BPC != null)
                {
                    // The first read creates and registers the state, filled with the parent ids
                    // and widget type.
                    BPC.addWidgetOfflineState (state = new WidgetOfflineState( WidgetId, this.GetType().AssemblyQualifiedName));
                    state.setParentBizProcIds (m_parentBizProcIds);
                    state.BizProcWidgetType = BizProcWidgetType;
                }

                return state;
            }
        }
    }
}
