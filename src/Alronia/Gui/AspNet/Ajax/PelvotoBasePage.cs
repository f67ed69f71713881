/*
 * Base page that adds Ajax client wiring and optional HTTP/HTTPS link rewriting. OnPreInit turns
 * on link checking when an "isSecurePage" rule exists, and it records the host of the session's
 * first URL. processUrl then sends secure paths to that host on port 443 and other paths back to
 * plain HTTP. OnPreRender loads control scripts and declares the client coordinator and one client
 * object per active business process. Those per-process objects are the <id>BizProc variables that
 * control scripts call.
 */
using System;
using System.Web.UI;
using System.Text;

using Pelvoto;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

namespace Alronia.Gui.AspNet.Ajax
{
/// <summary>
/// Summary description for PelvotoBasePage.
/// </summary>
public class PelvotoBasePage : Swaf.Gui.AspNet2.BasePage, IPelvotoPage
{
	#region Fields
	protected string m_ajaxHandler = "/BaseCode/AjaxRequestHandler.aspx";
	protected bool m_usingAjax = true;
	public bool UsingAjax{get{return m_usingAjax;}}
	protected bool m_first = true;

	protected bool m_checkForSslLinks = false;
	protected string m_hostUrl = null;
	protected bool m_inSslNow = false;

	protected bool m_preloadScripts = true;
	
	#endregion
	#region View Life cycle
	protected override void OnPreInit(EventArgs e)
	{
		string s = MasterPageFile;
		MasterPageFile = s;
		
		base.OnPreInit(e);
		if(((Swaf.BizRule.IRuleManagerEx)Swaf.Application.globalApp.ruleMgr).getRuleInfo("isSecurePage", false) != null)
		{
			m_checkForSslLinks = true;
			System.Uri firstUrl = (System.Uri)App.sessionData["firstUrl"];
			if(firstUrl != null)
			{
				// Secure links always target port 443 on the host the session first arrived at.
				m_hostUrl = firstUrl.Host  + ":443";
				if(Request.Url.Scheme.CompareTo(Uri.UriSchemeHttps) == 0) m_inSslNow = true;
			}
		}
	}

	protected override void OnLoad(EventArgs e)
	{
		m_first = false;
		Response.Buffer = true;
		base.OnLoad (e);
	}

	//Use this method to make links that are specific to your application.
	override public string processUrl(string url)
	{
		url = base.processUrl(url);
		// Only URLs without a colon, that is without a scheme, are rewritten.
		if(m_checkForSslLinks && url.IndexOf(':') == -1)
		{
			bool isSecure = false;
			Swaf.IResults results = App.ruleMgr.execute("isSecurePage", url);
			if(results.CallResults is bool) isSecure = (bool)results.CallResults;

			if(isSecure && m_hostUrl != null) url = "https://"+m_hostUrl + url;
			else if(!isSecure && m_inSslNow)
			{
				Uri url2 = (Uri)App.sessionData["firstUrl"];
				String hostUrl = "http://" + url2.Host;
				// The original port is kept unless it is the default; a first URL on port 8080
				// puts :8080 between the host and the path.
				if(!url2.IsDefaultPort) hostUrl += ":" + url2.Port;
				url = hostUrl + url;
				
			}
		}
		return url;
	}

	protected override void OnPreRender(EventArgs e)
	{
#region Load Scripts that are needed for different BizProc-controls
		// Scripts and style sheets for the controls load before the base pre-render, ahead of the
		// scripts the controls register.
		if(m_preloadScripts)
		{
			if(m_usingAjax)
			{
				PelvotoControlBase.SetupScripts(this);
				Combo.SetupScriptsAndStyleSheets(this, ComboThemeName.SmoothnessUI);
			}
			Alronia.Gui.AspNet.CkEditor.setupScripts(this);
		}
#endregion
		base.OnPreRender(e);  
		
		if(m_usingAjax)
		{
			StringBuilder script = new StringBuilder(1024);
			// The Ajax handler path goes through ApplyAppPathModifier so the client posts to the
			// application's own path.
			script.AppendFormat("var bizProcManager = new BizProcCoordinator('{0}', '{1}');\n", ViewName, Page.Response.ApplyAppPathModifier(m_ajaxHandler));
			foreach(Swaf.Gui.ActiveBizProc bizProc in BPC.ActiveBizProcs.Values)
				script.AppendFormat("var {0}BizProc = new ClientBizProc('{0}');\n", bizProc.BizProc.Id);
			// A client script block is emitted at the start of the form, so these variables exist
			// before the control startup scripts that use them.
			ClientScript.RegisterClientScriptBlock(typeof(PelvotoBasePage), "BizProcCoord", script.ToString(), true);
		}
	}
	#endregion
	#region IAjaxControlStates members
	public bool IsAjaxEvent
	{
		get {return false;}
	}
	#endregion
}
}
