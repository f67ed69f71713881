/*
 * A pagination control that, on Ajax-enabled Pelvoto pages, redraws itself in the browser from
 * HTML sent by the server. Render appends a script that registers a client control with the client
 * object of the first parent business process. getState renders the control into a string and puts
 * it in the "html" attribute, which setPaginationState then writes into the element. Page links
 * become triggerEvent calls on that business process, and processAjaxEvent passes the event text
 * to setupCurrentPage.
 */
using System;
using System.Xml;
using System.Web.UI;
using System.IO;

using Pelvoto;
using Swaf;
using Alronia.Gui.AspNet;
using Alronia.Gui.AspNet.Ajax;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

namespace Alronia.Gui.AspNet.Ajax
{
    public class PelvotoPaginationDisplay : BasicPaginationDisplay, IAjaxClientControl, IWidget
    {
        protected bool m_isPartOfParentAjaxControl = false;

        public PelvotoPaginationDisplay() : base() { }
        public PelvotoPaginationDisplay(ActiveWidget widget)
            : base(widget) { }

        public bool IsPartOfParentAjaxControl
        {
            get { return m_isPartOfParentAjaxControl; }
            set { m_isPartOfParentAjaxControl = value; }
        }
        protected static string s_setupScript =@"
<script>
var cc = new ClientControl(document.getElementById('{0}'), setPaginationState, getPaginationState);
cc.id = '{0}';
{1}BizProc.addClientControl(cc);
</script>
";
        protected static string s_globalScript=@"
function setPaginationState(stateEl)
{
	try
	{
		var html = stateEl.getAttribute('html');
		if(html != null && html != '')
			this.dhtmlObj.innerHTML = html;
	}catch(e){}
}
function getPaginationState(stateEl)
{
}
";
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // The client functions are registered once per type under the key "Global", and only
            // on pages that use Ajax.
            if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "Global", s_globalScript, true);
        }

        protected override void Render(HtmlTextWriter w)
        {
            base.Render(w);
            // Only the first parent business-process id is used; its id becomes the prefix of the
            // client object name, so "Orders" targets OrdersBizProc.
            ActiveBizProc parentBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
            w.Write(s_setupScript, ClientID, parentBizProc.BizProc.Id);
        }
        public bool CreateOnLoad
        {
            set { m_createActiveOnLoad = value; }
        }

        public void setState(XmlElement clientState)
        {
        }

        public void getState(System.Xml.XmlElement clientState, string pageHtml)
        {
            StringWriter sw = new StringWriter();
            renderIntoWriter(sw);
            // The attribute holds the whole rendered markup and replaces the element's innerHTML
            // on the client; an empty value leaves the element unchanged.
            clientState.SetAttribute("html", sw.ToString());
        }

        public void processAjaxEvent(System.Xml.XmlElement eventInfo)
        {
            string evt = eventInfo.GetAttribute("event");
            ActiveBizProc parentBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
            setupCurrentPage(evt);
        }

        public bool NeedToGenerateHtmlWithServerControls
        {
            get { return false; }
        }

        protected override string genPostBack(string pInfo)
        {
            if (Page is IPelvotoPage ||
                (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
            {
                ActiveBizProc parentBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                // With business process "Orders", widget "ctl00_pg" and pInfo "3" the link runs
                // OrdersBizProc.triggerEvent('ctl00_pg','3'); on other pages the base postback is
                // used.
                return string.Format("{0}BizProc.triggerEvent('{1}','{2}');"
                    , parentBizProc.BizProc.Id, WidgetId, pInfo);
            }
            return base.genPostBack(pInfo);
        }
    }
}
