/*
 * Shows a business object's stored markup ("salHtml") as a control and supports Ajax partial
 * updates of it. displayBizObj stores the object and rebuilds the child controls, and that rebuild
 * reads Html, which prepends tag registrations and clears leftover page state for this display.
 * Render wraps the output in comment markers named after ClientID and appends a client setup
 * script. getState later finds that marked region in the page HTML and splits it into markup and
 * script attributes, which the client function setSalDetailsState applies.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Gui;
using Alronia.Gui.AspNet.Ajax;

using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using Swaf.Security;
using System.Xml;

namespace Articles.Gui.AspNet
{
	public class SalBizObjDisplay : Swaf.Gui.AspNet2.UserControl, IBizObjDisplay, IAjaxClientControl
	{
		protected IBizObj m_salInfo;

		protected bool m_isPartOfParentAjaxControl = false;

		public SalBizObjDisplay() {}
		public SalBizObjDisplay(ActiveWidget widget) : base(widget) {}

		public bool IsPartOfParentAjaxControl
		{
			get { return m_isPartOfParentAjaxControl; }
			set { m_isPartOfParentAjaxControl = value; }
		}

		public override string ContentName
		{
			get {return "Articles.Gui.AspNet.StandAloneArticleListDisplay";}
			set {base.ContentName = value;}
		}

		/// <summary>
		/// Format arguments come from Render: {0} is WidgetId, used as the element id and cc.id;
		/// {1} is ClientID, used as the variable-name prefix; {2} is the biz proc id.
		/// </summary>
		protected static string s_setupScript = @"
<script>//{0}:
{1}cc = new ClientControl(document.getElementById('{0}'), setSalDetailsState, getSalDetailsState);
{1}cc.id = '{0}';
{2}BizProc.addClientControl({1}cc);
</script>
";


		/// <summary>
		/// The setter replaces the element's inner HTML only when the html attribute is non-empty,
		/// then evals the script attribute and swallows any error; the getter is empty, so no
		/// client state is sent back.
		/// </summary>
		protected static string s_globalScript = @"
function setSalDetailsState(stateEl)
{
	var html = stateEl.getAttribute('html');
	if(html != null && html != '')
		this.dhtmlObj.innerHTML = html;

	var script = stateEl.getAttribute('script');
	try{eval(script);}catch(e){}
}

function getSalDetailsState(stateEl)
{
}
";
		
		/// <summary>
		/// Returning false makes the structure rebuild on each build, since the markup depends on
		/// m_salInfo.
		/// </summary>
		protected override bool ShouldCacheStructure
		{
			get
			{
				return false;
			}
		}

		protected override TextReader Html
		{
			get
			{
				// These registrations come first so that tags in the stored salHtml can use the
				// listed prefixes.
				string retVal = @"<%@ Register Assembly=""SwafCore"" Namespace=""SwafCore"" TagPrefix=""swf"" %>
<%@ Register Assembly=""SolveLio"" Namespace=""Alronia.Gui.AspNet"" TagPrefix=""prisator"" %>
<%@ Register Assembly=""SolveLio"" Namespace=""Alronia.Gui.AspNet.Ajax"" TagPrefix=""snc"" %>
<%@ Register Assembly=""PelvotoControls"" Namespace=""Pelvoto"" TagPrefix=""ntb"" %>
<%@ Register Assembly=""SolveLio"" Namespace=""Articles.Gui.AspNet"" TagPrefix=""art"" %>
<%@ Register Assembly=""SolveLio"" Namespace=""eCom.Gui.AspNet"" TagPrefix=""ecom"" %>
";

				if(m_salInfo != null)
				{
					retVal += (string)m_salInfo.get("salHtml");
					
					// Removes the biz proc state keyed "g" plus the object's id, and every widget
					// state whose key starts with UniqueID and is longer. For example, with
					// UniqueID "d1", "d1$grid" is removed but "d1" itself is kept.
					if(BPC != null)
					{
						string widgetId = "g" + (string)m_salInfo.get("id");
						BPC.PageState.BizProcStates.Remove(widgetId);

						// Keys are gathered first because removing entries while enumerating Keys
						// would throw.
						List<string> list = new List<string>();
						foreach(string id in BPC.PageState.WidgetStates.Keys)
						{
							if(id.StartsWith(UniqueID) && id.Length > UniqueID.Length)
								list.Add(id);
						}

						foreach(string wid in list)
							BPC.PageState.WidgetStates.Remove(wid);
					}
				}

				return new StringReader(retVal);
			}
		}

		public override BizProcWidgetType BizProcWidgetType
		{
			set {}
			get {return BizProcWidgetType.disp;}
		}

		public Privileges EditPrivilege
		{
			get {return Privileges.Delete;}
			set {}
		}

		#region IBizObjDisplay Members

		/// <summary>
		/// The object must be set before createControls, because building the controls reads Html,
		/// which uses m_salInfo.
		/// </summary>
		public void displayBizObj(IBizObj salObj)
		{
			m_salInfo = salObj;
			clearControls();
			createControls();
		}

		public bool isDisplayingContent
		{
			get {return true;}
		}

		public bool isSelected
		{
			get {return false;}
		}

		public void updateBizObj(IBizObj album) {}

		public event BizObjSelectedInfo BizObjSelected;

		public bool CreateOnLoad
		{
			set {}
		}

		#endregion

		#region IClientControl Members

		public void setState(XmlElement clientState)
		{
		}

		#endregion

		#region IClientControl Members

		public void getState(XmlElement clientState, string pageHtml)
		{
			if(pageHtml != null)
			{
				StringBuilder bodyScriptSb = new StringBuilder();
				// A literal $ in ClientID is escaped so it is not read as an end anchor.
				// Singleline lets the non-greedy match span lines. For example,
				// "<!--c1-->A<script>f()</script>B<!--c1-->" yields html "AB" and script "f()".
				Regex reg = new Regex(string.Format("<!--{0}-->(.*?)<!--{0}-->", ClientID.Replace("$", @"\$")), RegexOptions.IgnoreCase | RegexOptions.Singleline);
				Match m = reg.Match(pageHtml);
				if(m.Success)
				{
					StringBuilder htmlSb = new StringBuilder();
					string inner = m.Groups[1].Value;
					
					reg = new Regex(@"<script.*?>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					MatchCollection matches = reg.Matches(inner);
					int curPos = 0;

					// Each pass copies the text between the previous script's end and this
					// script's start, then keeps only the script body.
					foreach(Match scriptMatch in matches)
					{
						htmlSb.Append(inner.Substring(curPos, scriptMatch.Index - curPos));
						bodyScriptSb.Append(scriptMatch.Groups[1].Value);

						curPos = scriptMatch.Index + scriptMatch.Length;
					}

					htmlSb.Append(inner.Substring(curPos));
					clientState.SetAttribute("html", htmlSb.ToString());
					clientState.SetAttribute("script", bodyScriptSb.ToString());
				}
			}
		}

		public void processAjaxEvent(XmlElement eventInfo)
		{
		}

		public bool NeedToGenerateHtmlWithServerControls
		{
			get { return true; }
		}

		#endregion

		/// <summary>
		/// The fixed type and key register the global functions once per page, and true wraps them
		/// in script tags.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			Page.ClientScript.RegisterClientScriptBlock(typeof(SalBizObjDisplay), "GlobalBizObj", s_globalScript, true);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// These markers must match the pattern built in getState.
			writer.Write("<!--{0}-->", ClientID);

			base.Render(writer);

			writer.Write("<!--{0}-->", ClientID);

			// Only the first parent biz proc id is used, so State.ParentBizProcIds needs at least
			// one entry.
			ActiveBizProc curBp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			
			writer.Write(s_setupScript, WidgetId, ClientID, curBp.BizProc.Id);
		}
	}
}
