using System;
using System.Text;
using System.Web;
using System.IO;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui.AspNet2;
using Swaf.Logging;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	/// <summary>
	/// Subclass the BasePage class to get Pelvoto-specific behavior
	/// </summary>
	public class PelvotoBasePage : BasePage, IPelvotoPage
	{
		protected string m_ajaxHandler = "/AjaxRequestHandler.aspx";
		protected bool m_usingAjax = true;

		protected bool m_first = true;

		#region Constructors

		public PelvotoBasePage() { }

		#endregion

		/// <summary>
		/// Set up the SSL links stuff.
		/// </summary>
		protected override void OnPreInit(EventArgs e)
		{
			//
			// When using a common, or default master page for your swaf.WebApp then you can
			// initialize the columnlayouts ahead of time.  Otherwise you have to specify the
			// Master File in the WebApp persistence file.
			//
			string masterPageFile = MasterPageFile;
			MasterPageFile = masterPageFile;  // Just temporarily assign to test the pelvoto layout stuff

			//
			// Always do BasePage's
			//
			base.OnPreInit(e);

			// Handle the SSL links if applicable
			if (((IRuleManagerEx)Swaf.Application.globalApp.ruleMgr).getRuleInfo("isSecurePage", false) != null)
			{
				m_checkForSslLinks = true;
				Uri firstUri = (Uri)App.sessionData.get("firstUrl");
				m_hostUrl = firstUri.Host + ":443";
				if (Request.Url.Scheme.CompareTo(Uri.UriSchemeHttps) == 0)
					m_inSslNow = true;
			}
		}
        
		protected override void OnLoad(EventArgs e)
		{
			m_first = false;
			Response.Buffer = true;
			if (App.sessionData["UseAjax"] is bool)
				m_usingAjax = (bool)App.sessionData["UseAjax"];

			if (m_usingAjax)
			{
				string includeUrl = ClientScript.GetWebResourceUrl(
				  typeof(PelvotoBasePage), "SolveLio.Alronia.Gui.AspNet.Pelvoto2.script.BaseLibrary.js");
				ClientScript.RegisterClientScriptInclude("AlroniaAjax", includeUrl);
			}

			base.OnLoad(e);
		}

		#region SSL things

		// Added here for Pelvoto specific needs
		protected bool m_checkForSslLinks = false;
		protected string m_hostUrl = null;
		protected bool m_inSslNow = false;

		/// <summary>
		/// Procday stuff necessaryfor SSL chnaging when using Pelvoto client controls
		/// </summary>
		public override string processUrl(string url)
		{
			url = base.processUrl(url);
			// Do the SSL link stuff

			if (m_checkForSslLinks && url.IndexOf(':') == -1)
			{
				bool secureUrl = false;
				IResults res = App.ruleMgr.execute("isSecurePage", url);
				if (res.CallResults is bool)
					secureUrl = (bool)res.CallResults;
				if (secureUrl && m_hostUrl != null)
				{
					url = "https://" + m_hostUrl + url;
				}
				else if (!secureUrl && m_inSslNow)
				{
					Uri firstUri = (Uri)App.sessionData.get("firstUrl");
					string urlPath = "http://" + firstUri.Host;
					if (!firstUri.IsDefaultPort)
						urlPath += ":" + firstUri.Port;
					url = urlPath + url;
				}
			}

			return url;
		}

		#endregion

		#region ClientControlUtils stuff

		/// <summary>
		/// This needs to be setup early enough in the rendering process so things really really work.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			if (m_usingAjax)
			{
				Pelvoto.PelvotoControlBase.SetupScripts(this);
				Pelvoto.Combo.SetupScriptsAndStyleSheets(this, Pelvoto.ComboThemeName.pelvoto);
			}

			base.OnPreRender(e);

			if (m_usingAjax)
			{
				StringBuilder sb = new StringBuilder(1024);
				sb.AppendFormat(
				  "var bizProcManager = new BizProcCoordinator('{0}', '{1}');\n",
				  ViewName, this.Page.Response.ApplyAppPathModifier(m_ajaxHandler));

				foreach (Swaf.Gui.ActiveBizProc ab in BPC.ActiveBizProcs.Values)
				{
					sb.AppendFormat("var {0}BizProc = new ClientBizProc('{0}');\n", ab.BizProc.Id);
				}
				ClientScript.RegisterClientScriptBlock(typeof(PelvotoBasePage), "BizProcCoord", sb.ToString(), true);
			}
		}

		#endregion

		#region IPelvotoPage Members

		public bool UsingAjax
		{
			get
			{
				return m_usingAjax;
			}
		}

		public bool IsAjaxEvent
		{
			get
			{
				return false;
			}
		}

		#endregion
	}
}
