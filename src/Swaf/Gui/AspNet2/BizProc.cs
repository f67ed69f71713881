/*
 * Marks out the page region for one business process and links it to the page's BizProcCoordinator
 * by this control's ID. Inline markup text is kept as XML and seeds an offline state in the
 * coordinator, from which the active process is then fetched; OnLoad forces this lazy, cached
 * creation.
 */
using System;
using System.Security;
using System.Xml;
using System.Web.UI.WebControls;
using Swaf;
using Swaf.Logging;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using System.Web.UI;

namespace Swaf.Gui.AspNet2
{
    /// <summary>
    /// This control defines the visual location a particular business process will occupy (its "side").
    /// Each business process will have its represntative user controls rendered in the "side" as its own.
    /// </summary>
    [ParseChildren(false)]
    public class BizProc : System.Web.UI.UserControl
    {
        protected ActiveBizProc m_bizproc = null;
        /// <summary>
        /// Raw XML from the last literal child in the markup, used to seed the offline state.
        /// </summary>
        protected String m_innerXml = null;
        protected String m_factoryName = null;

        public BizProcEvent BizProcCreated = null;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.getActiveBizProc();
        }

        protected ActiveBizProc getActiveBizProc()
        {
            // Cached after the first call. Before fetching, the stored state is seeded from markup
            // on a first BasePage load or when the coordinator has none for this ID, so postbacks
            // keep their stored state.
            if (m_bizproc == null)
            {
                // Following if assumes that page load is the last true time we can have
                // for the state to be null.
                if ((!this.IsPostBack && this.Page is BasePage) || BPC.getBizProcOfflineState(this.ID) == null)
                    this.setupState(m_innerXml);
                m_bizproc = BPC.getActiveBizProc(this.ID);
                m_bizproc.CreatedFromPage = true;
                // Only the first, non-postback request forces the business object to show.
                if (!this.IsPostBack)
                    m_bizproc.ForceShowBizObj = true;
                if (BizProcCreated != null)
                    BizProcCreated(this);
            }
            return m_bizproc;
        }

        protected override void AddParsedSubObject(object obj)
        {
            LiteralControl control = obj as LiteralControl;
            if (control != null)
                this.m_innerXml = control.Text;
        }

        public String OrigionalInnerState
        {
            get
            {
                return this.m_innerXml;
            }
        }

        public void setupState(String xml)
        {
            XmlDocument doc = new XmlDocument();
            // Wrapping in a BizProc root lets inline content with several top-level elements parse
            // as one document.
            doc.LoadXml(String.Format("<BizProc>{0}</BizProc>", xml));
            this.State.processOfflineState(doc.DocumentElement);
            // FactoryName must be set before this runs, since it is copied into the state only
            // here.
            this.State.FactoryName = this.m_factoryName;
        }

        public BizProcOfflineState State
        {
            get
            {
                // Lazily creates and registers an offline state for this ID, so later reads find
                // it in the coordinator.
                BizProcOfflineState state = this.BPC.getBizProcOfflineState(this.ID);
                if (state == null)
                    this.BPC.addBizProcOfflineState(state = new BizProcOfflineState(this.ID));
                return state;
            }
        }

        public BizProcCoordinator BPC
        {
            get
            {
                return (this.Page is IPage) ? ((IPage)this.Page).BPC : null;
            }
        }

        public IBusinessProcess TheBizProc
        {
            get
            {
                return this.getActiveBizProc().BizProc;
            }
        }

        public String FactoryName
        {
            get
            {
                return m_factoryName;
            }
            set
            {
                m_factoryName = value;
            }
        }
    }
}
