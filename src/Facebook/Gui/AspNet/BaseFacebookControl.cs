/*
 * Base display that, when the active company's facebook settings hold an appId, registers the
 * Facebook JavaScript SDK startup script once per page during prerender. The control that
 * registers it also writes an fb namespace tag ahead of its output. Settings are looked up on each
 * access through the getCachedCompanyInfo rule, keyed by the current principal's companyId.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Alronia.Gui.AspNet.Ajax;

namespace Facebook.Gui.AspNet
{
	public class BaseFacebookControl :PelvotoBizObjDisplay
	{
		#region | Members |
		private bool m_responsibleForRegistering = false;
		/// <summary>
		/// Format template: doubled braces become literal JavaScript braces, {0} receives the appId
		/// and {1} the subclass's extra init script.
		/// </summary>
		private static string s_facebookStartup = @"
	<div id='fb-root'></div>
	<script>
		window.fbAsyncInit = function() {{
			FB.init({{appId: '{0}', status: true, cookie: true, xfbml: true}}); 
			{1}
		}};
		(function() {{
			var e = document.createElement('script'); e.async = true;
			e.src = document.location.protocol + '//connect.facebook.net/en_US/all.js';
			document.getElementById('fb-root').appendChild(e); 
		}}());
		function logoutFacebook() {{
		try {{
			FB.logout(function(rs){{
			}});
		}}catch(e) {{
		}}
		}}
	</script>
";
		#endregion //Members
		#region | Constructor |
		public BaseFacebookControl()
		{
		}

		public BaseFacebookControl(ActiveWidget widget) : base(widget)
		{ }
		#endregion //Constructor

		#region | Methods |
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			// The IsStartupScriptRegistered check lets only the first such control on a page
			// register the script and take on writing the namespace tag.
			if (UsingFacebook && !Page.ClientScript.IsStartupScriptRegistered(GetType(), "FacebookScript"))
			{
				Page.ClientScript.RegisterStartupScript(GetType(), "FacebookScript", string.Format(s_facebookStartup, Settings.get("appId"), additionalFacebookStartupScript()));
				m_responsibleForRegistering = true;
			}
		}
		
		/// <summary>
		/// Override to add script that runs right after FB.init; the default adds nothing.
		/// </summary>
		protected virtual string additionalFacebookStartupScript()
		{
			return "";
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (m_responsibleForRegistering)
			{
				writer.WriteBeginTag("?XML:NAMESPACE");
				writer.WriteAttribute("prefix","fb");
				writer.Write(" />");
			}
			base.Render(writer);
		}
		#endregion //Methods

		#region | Properties |
		protected IBizObj ActiveCompany
		{
			get
			{
				IApplication app = Application.currentApp;
				object companyId = app.securityMgr.currentPrincipal.additionalInfo.get("companyId");
				return app.ruleMgr.execute("getCachedCompanyInfo", companyId).CallResults as IBizObj;
			}
		}

		protected IBizObj Settings
		{
			get
			{
				return (IBizObj)ActiveCompany.get("settings.facebook");
			}
		}

		protected virtual bool UsingFacebook
		{
			get
			{
				// An appId that Cmn.IsEmpty rejects turns the script off.
				return !Cmn.IsEmpty(Settings.get("appId"));
			}
		}
		#endregion //Properties
	}
}
