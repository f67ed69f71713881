using System;
using System.IO;
using System.Xml;

using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	/// <summary>
	/// We inherit from Swaf BasicPaginationDisplay so that we can define our won behaviors for 
	/// PelvotoClientControl, interface.
	/// </summary>
	public class PelvotoPaginationDisplay : BasicPaginationDisplay, IPelvotoClientControl
	{
		/// <summary>
		/// Placeholder {0} is the ClientID and {1} the parent bizproc id. Any literal braces added
		/// here must be doubled, because Render passes this through string.Format.
		/// </summary>
		protected static string s_setupScript = @"
<script>
var cc = new ClientControl(document.getElementById('{0}'), setPaginationState, getPaginationState);
cc.id = '{0}';
{1}BizProc.addClientControl(cc);
</script>
";

		// So our global scrip script is only published once to Client
		protected static string s_globalScript = @"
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


		#region Constructors

		public PelvotoPaginationDisplay() { }

		public PelvotoPaginationDisplay(ActiveWidget widget)
			: base(widget)
		{ }

		#endregion

		#region Overrides

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
			{
				// The fixed type and "Global" key mean the page emits this once, however many
				// pagination displays it holds.
				Page.ClientScript.RegisterClientScriptBlock(GetType(), "Global", s_globalScript, true);
			}
		}

		protected override void Render(System.Web.UI.HtmlTextWriter w)
		{
			base.Render(w);

		  // Determine the parent bizproc id.  In this case we just assume the first one
		  ActiveBizProc ab = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

		  // This is written after base.Render so the element with ClientID exists when
		  // getElementById runs.
		  w.Write(s_setupScript, ClientID, ab.BizProc.Id);
		}

		public bool CreateOnLoad
		{
			set { m_createActiveOnLoad = value; }
		}

		#endregion

		#region IPelvotoClientControl Members

		public void setState(XmlElement clientState)
		{
		}

		public void getState(System.Xml.XmlElement clientState, string pageHtml)
		{
			StringWriter s = new StringWriter();
			renderIntoWriter(s);
			// setPaginationState reads this "html" attribute and leaves the current markup alone
			// when it is empty.
			clientState.SetAttribute("html", s.ToString());
		}

		public void processAjaxEvent(XmlElement eventInfo)
		{
			string targetName = eventInfo.GetAttribute("event");

	   ActiveBizProc ab = BPC.getActiveBizProc(State.ParentBizProcIds[0]);

			//
			// this is where the current returned to in Javascript
			setupCurrentPage(targetName);
		}

		public bool NeedToGenerateHtmlWithServerControls
		{
			get { return false; }
		}

		//
		// Overridden to return client postback
		//
		protected override string genPostBack(string pInfo)
		{
			// Must match the OnPreRender test, or the emitted triggerEvent call would lack its
			// client script.
			if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
			{
				ActiveBizProc ab = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				return string.Format("{0}BizProc.triggerEvent('{1}','{2}');", ab.BizProc.Id, WidgetId, pInfo);
			}
			else
				return base.genPostBack(pInfo);
		}
		#endregion
	}
}
