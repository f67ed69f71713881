using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.XPath;
using System.IO;

using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui.AspNet2;
using Swaf.Gui;
using Alronia.Gui.AspNet.Pelvoto2;
using Swaf;
using Swaf.Container;
using ServerControlLocalizer = Alronia.Gui.AspNet.Pelvoto2.ServerControlLocalizer;

public partial class AjaxRequestHandler : System.Web.UI.Page, IPelvotoPage {
	protected override void OnPreInit( EventArgs e ) {
		base.OnPreInit( e );
		if (CurrentUser != null && CurrentUser.containsField("settings.themeName")) {
			string strThemeName = CurrentUser["settings.themeName"] as string;
			if (Cmn.IsEmpty(strThemeName) == false) {
				this.Page.Theme = strThemeName;
			}
		}
	}

	public IBizObj CurrentUser {
		get {
			return App.securityMgr.currentPrincipal.additionalInfo as IBizObj;
		}
	}
	
	protected string m_pageRequestId = "";

	protected ServerControlLocalizer m_localizer;
	protected System.Web.UI.Control m_pageForm;
	protected BizProcCoordinator m_bpc;
	protected XmlDocument m_browserStateDoc;
	protected ActiveWidget m_eventWidget;
	protected string m_newView;
	protected global::System.Web.UI.HtmlControls.HtmlForm form1;

	public Swaf.Gui.IWidget findWidget(string widgetId) {
		return findControl(this, widgetId) as Swaf.Gui.IWidget;
	}

	protected Control findControl(Control parent, string id) {
		Control found = null;
		foreach (Control child in parent.Controls) {
			if (child.ID != null && child.ID.CompareTo(id) == 0) {
				found = child;
				break;
			}
		}
		// Not a direct child, so search each child's subtree
		if (found == null) {
			foreach (Control child in parent.Controls) {
				if ((found = findControl(child, id)) != null) {
					break;
				}
			}
		}
		return found;
	}

	#region Event Handling

	protected override void OnInitComplete( EventArgs e ) {
		base.OnInitComplete( e );
		m_pageForm = this.FindControl( "form1" );

		Response.ContentType = "text/xml";
		Response.AddHeader("Pragma", "no-cache");
		Response.AddHeader("Expires", "Tue, 01 Jan 1980 1:00:00 GMT");

		m_pageRequestId = Request["pi"];
		String requestType = Request["RequestType"];
		StreamReader reader = new StreamReader(Request.InputStream);
		String requestXml = reader.ReadToEnd();
		reader.Close();

		try {
			String debugOutputFile = (string)App.appData["AjaxDebugOutput"];
			if ( Cmn.IsEmpty ( "" + debugOutputFile ) == false ) {
				File.WriteAllText ( Cmn.pathCombine ( debugOutputFile, "IN-" + System.DateTime.Now.ToString ( "yyMMddHHmmssF" ) + ".xml" ), requestXml );
			}
		} catch ( Exception ) {
		}



		m_browserStateDoc = new XmlDocument();
		m_browserStateDoc.XmlResolver = null;
		m_browserStateDoc.LoadXml(requestXml);
		string widgetId = m_browserStateDoc.DocumentElement.GetAttribute("id");
		m_eventWidget = BPC.getActiveWidget(widgetId);
	}

	protected override void OnLoadComplete( EventArgs e ) {
		base.OnLoadComplete( e );
		if ( m_eventWidget != null && m_eventWidget.Widget is IPelvotoClientControl ) {
			IPelvotoClientControl widget = (IPelvotoClientControl)m_eventWidget.Widget;
			widget.processAjaxEvent( m_browserStateDoc.DocumentElement );
		}

		string bizProcId = m_browserStateDoc.DocumentElement.GetAttribute("id");
		ActiveBizProc activeBizProc = BPC.getActiveBizProc(bizProcId);
		if ( activeBizProc != null ) {
			string eventName = m_browserStateDoc.DocumentElement.GetAttribute("event");
			string value = m_browserStateDoc.DocumentElement.GetAttribute("value");
			// The client may call only a method that names one of the process's actions.
			if ( !new List<string> ( activeBizProc.BizProc.Actions.Keys ).Exists ( delegate ( string actionId ) { return String.Compare ( actionId, eventName, true ) == 0; } ) ) {
				throw new BaseException ( String.Format ( "Event :{0}: names no action of business process :{1}:", eventName, bizProcId ) );
			}
			if ( Cmn.IsEmpty ( value ) ) {
				Cmn.callMethod(activeBizProc.BizProc, eventName, new Type[] { }, new object[] { });
			} else {
				Cmn.callMethod(activeBizProc.BizProc, eventName, new Type[] { typeof(String) }, new object[] { value } );
			}
		}
	}

	protected override void OnPreRender( EventArgs e ) {
		// We want to do this before pre-render because pre-render requires that
		// widgets get their data loaded. In this loop this is what happens because
		// we are posting back from an event.

		List<ActiveBizProc> initializedBizProcs = new List<ActiveBizProc>(BPC.ActiveBizProcs.Count);

		foreach (ActiveBizProc activeBizProc in BPC.ActiveBizProcs.Values) {
			initializedBizProcs.Add(activeBizProc);
		}
		foreach ( ActiveBizProc activeBizProc in initializedBizProcs ) {
			activeBizProc.BizProc.showData(ForceLevel.mustShowForceDataRetrieval);
		}
		foreach ( ActiveBizProc activeBizProc in BPC.ActiveBizProcs.Values ) {
			if ( !initializedBizProcs.Contains ( activeBizProc ) ) {
				activeBizProc.BizProc.showData ( ForceLevel.mustShowForceDataRetrieval );
			}
		}

		foreach (BizProcOfflineState state in BPC.PageState.BizProcStates.Values) {
			foreach (List<ParentBizProcInfo> parentInfo in state.ParentBizProcs.Values) {
				if (parentInfo[0].ParentId == "_all") {
					ActiveBizProc activeBizProc = BPC.getActiveBizProc(state.Id);
					activeBizProc.BizProc.showData(ForceLevel.mustShowForceDataRetrieval);
				}
			}
		}

		base.OnPreRender( e );
	}

	protected override void Render(HtmlTextWriter writer) {
		XmlDocument doc = new XmlDocument();
		doc.LoadXml ( "<AjaxResponse />" );
		XmlElement states = doc.CreateElement ( "ControlStates" );
		doc.DocumentElement.AppendChild ( states );

		if ( Cmn.IsEmpty ( m_newView ) == false ) {
			// If we are going to another view then the page state is already established
			doc.DocumentElement.SetAttribute ( "gotoView", m_newView );
		} else {
			// if we raised an event on a widget that was loaded with data from
			// a parent widget/bizproc we need to communicate the new current id
			// back up to the parent so things are kept in sync. We only support
			// one level of parent widget/bizproc so we will just get the first 
			// widget ID and use the first level up (the widget ID contains a path 
			// so we split on comma and then split on '.')
			if ( m_eventWidget != null && Cmn.IsEmpty ( m_eventWidget.Widget.ParentBizProcIds ) == false ) {
				String[] bizProcPaths = m_eventWidget.Widget.ParentBizProcIds.Split ( ',' );
				String upId = bizProcPaths[0].Split ( '.' )[0];
				ActiveBizProc parentBizProc = BPC.getActiveBizProc ( upId );
				if ( parentBizProc != null ) {

					// Add current Ids so the parents can be updated

					IBizObj bizObj = parentBizProc.BizProc.CurrentBizObj;
					if ( bizObj != null ) {
						String idVal = ( bizObj.KeyValue == null ? "" : bizObj.KeyValue.ToString () );
						doc.DocumentElement.SetAttribute ( "curId", idVal );
					}
				}

			}

			m_localizer = new ServerControlLocalizer ( BPC.PageState.PageId );
			if ( m_localizer != null && m_localizer.ShouldTrackPageFields ) {
				localizeControls ( this.Controls );

				// If the page wasnt already localized we do it here.
				if ( m_localizer.UiViewLocalizationInfo != null && m_localizer.UiViewLocalizationInfo.Count > 0 ) {
					IBizObj appView = m_localizer.UiViewLocalizationInfo[0] as IBizObj;
					App.ruleMgr.execute ( "addApplicationView", appView );
				}
			}

			foreach ( ActiveWidget wdg in BPC.ActiveWidgets.Values ) {
				setupWidgetClientXml ( wdg, states, true, null );
			}

			String pageHtml = getPageHtml ();

			foreach ( ActiveWidget wdg in BPC.ActiveWidgets.Values ) {
				setupWidgetClientXml ( wdg, states, false, pageHtml );
			}
		}

		String xml = doc.DocumentElement.OuterXml;
		try {
			String debugOutputFile = (string)App.appData["AjaxDebugOutput"];
			if ( Cmn.IsEmpty ( "" + debugOutputFile ) == false ) {
				File.WriteAllText ( Cmn.pathCombine ( debugOutputFile, "Out-" + System.DateTime.Now.ToString ( "yyMMddHHmmssF" ) + ".xml" ), xml );
			}
		} catch ( Exception ) {
		}
		this.Context.Response.Write ( xml );

		// This is a hack, because the pre-render etc was run in ASP.net Response.End was doing a redirect.
		// to avoid the redirect we need to call end
		this.Context.Response.End ();
	}

	private void localizeControls ( ControlCollection controls ) {
		foreach ( Control ctrl in controls ) {
			if ( ctrl is System.Web.UI.MasterPage || ctrl is System.Web.UI.WebControls.ContentPlaceHolder || ctrl is System.Web.UI.HtmlControls.HtmlForm || ctrl is Swaf.Gui.AspNet2.UserControl ) {
				localizeControls ( ctrl.Controls );
			} else if ( ( ctrl is System.Web.UI.LiteralControl ) == false && ctrl.ID != null ) {
				m_localizer.localizeControl ( ctrl, this, "" );
			}
		}
	}

	#endregion

	#region Event Handling Helpers

	protected void setupWidgetClientXml ( ActiveWidget widget, XmlElement states, bool preRender, string pageHtml ) {
		if ( widget.Widget is IPelvotoClientControl && widget.CreatedFromPage == false && ((Control)widget.Widget).Page != null ) {
			if ( preRender == false && ((IPelvotoClientControl)widget.Widget).NeedToGenerateHtmlWithServerControls || preRender && ((IPelvotoClientControl)widget.Widget).NeedToGenerateHtmlWithServerControls == false ) {
				IPelvotoClientControl pelvotoControl = widget.Widget as IPelvotoClientControl;
				XmlElement wdgState = states.OwnerDocument.CreateElement ( "State" );
				wdgState.SetAttribute ( "id", pelvotoControl.WidgetId );
				pelvotoControl.getState ( wdgState, pageHtml );
				states.AppendChild ( wdgState );
			}
		}
	}

	protected string getPageHtml() {
		string pageHtml = null;
		bool generateHtml = false;

		foreach ( ActiveWidget wdg in BPC.ActiveWidgets.Values ) {
			if ( wdg.Widget is IPelvotoClientControl == false || ( wdg.Widget as IPelvotoClientControl).NeedToGenerateHtmlWithServerControls == false) {
				// We aren't going to render these, but we have to render the whole thing to get the html
				m_pageForm.Controls.Remove ( wdg.Widget as Control );
			} else {
				generateHtml = true;
			}
		}
		if (generateHtml) {
			// Now that we have removed the pelvoto controls that are already on the client, render the page.
			StringWriter pageGuiWriter = new StringWriter ();
			HtmlTextWriter textWriter = new HtmlTextWriter(pageGuiWriter);
			this.Form.RenderControl ( textWriter );
			pageHtml = pageGuiWriter.ToString ();
		}

		return pageHtml;
	}

	#endregion

	#region Page State Persist Helpers

	protected string PageStateSessionId {
		get {
			if ( m_pageRequestId.EndsWith ( "popup_aspx" ) ) {
				return "PopupPageState";
			} else {
				return "ActivePageState";
			}
		}
	}

	#endregion

	#region IViewManager Methods

	protected IApplication App {
		get {
			return Swaf.Application.currentApp;
		}
	}

	public BizProcCoordinator BPC {
		get {
			if ( m_bpc == null ) {
				ViewOfflineState pageState = PageStateManager.getState ( m_pageRequestId, false );
				if ( pageState == null ) {
					throw new BaseException ( String.Format ( "No page state found in session using key :{0}:", m_pageRequestId ) );
				}

				m_bpc = new BizProcCoordinator ( this, pageState );
			}
			return m_bpc;
		}
		set {
			m_bpc = value;
		}
	}
	private bool m_inWidgetCreated = false;

	public void BizProcCreated ( ActiveBizProc bizProc ) {
	}

	public void WidgetCreated ( ActiveWidget widget ) {
		if ( m_inWidgetCreated ) {
			return;
		}

		if ( widget.Widget is IPelvotoClientControl ) {
			IPelvotoClientControl pelvotoWidget = widget.Widget as IPelvotoClientControl;
			// We dont want to have to make this call, if the control is created by an
			// action during a postback the layout won't be set on the client.
			pelvotoWidget.CreateOnLoad = false;
		}

		if ( ((Control)widget.Widget).Page == null ) {
			// Dont look for the controls OnLoad, we dont want to change the state of the bpc 
			// until the rest of the the bizprocs/widgets have been initialized.
			m_inWidgetCreated = true;
			m_pageForm.Controls.Add ( widget.Widget as Control );
			m_inWidgetCreated = false;
		}

		if ( widget.Widget is IPelvotoClientControl ) {
			IPelvotoClientControl pelvotoWidget = widget.Widget as IPelvotoClientControl;
			// call the load state method.
			XmlElement stateNode = m_browserStateDoc.DocumentElement.SelectSingleNode ( "//ControlStates/State[@id = '" + pelvotoWidget.WidgetId + "']" ) as XmlElement;
			if ( stateNode != null ) {
				pelvotoWidget.setState ( stateNode );
			}
		}
	}

	public void gotoView ( string name ) {
		// Make sure we only use https when necessary -- don't use it for aspx pages
		if ( name.IndexOf ( ':' ) == -1 && ((IRuleManagerEx)Swaf.Application.globalApp.ruleMgr).getRuleInfo ( "isSecurePage", false ) != null ) {
			Uri firstUrl = (Uri)App.sessionData ["firstUrl"];
			String vhostSlashPort = firstUrl.Host + ":443";
			bool isSecurePage =  false;
			IResults results = App.ruleMgr.execute ( "isSecurePage", name );
			if ( results.CallResults is bool ) {
				isSecurePage = (bool)results.CallResults;
			}
			if ( isSecurePage ) {
				name = "https://" + vhostSlashPort + name;
			}
		}
		m_newView = name;
	}

	public string ViewName {
		get {
			return m_pageRequestId;
		}
	}

	public void addEnvironmentVariable ( string name, object val, DateTime expiresOn ) {
		if ( val != null ) {
			HttpCookie cookie = new HttpCookie ( name, val.ToString () );
			if ( expiresOn != DateTime.MinValue && expiresOn != DateTime.MaxValue ) {
				cookie.Expires = expiresOn;
			}
			Response.Cookies.Add ( cookie );
		} else if ( Response.Cookies.Get ( name ) != null ) {
			Response.Cookies.Remove ( name );
		}
	}

	public string getEnvironmentVariable ( string name ) {
		HttpCookie cookie = Request.Cookies[name];
		return cookie != null ? cookie.Value : null;
	}

	public bool IsAjaxEvent {
		get {
			return true;
		}
	}

	#endregion
}
