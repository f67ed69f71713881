/*
 * Writes the SalesForce page-tracking script, but only when the host does not start with
 * "localhost" and the current company's cached settings enable tracking.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Swaf;

namespace SalesForce.Gui.AspNet
{
	[ToolboxData("<{0}:SalesForceGenerator runat=server></{0}:SalesForceGenerator>")]
	public class SalesForceGenerator : WebControl
	{
		protected override void Render(HtmlTextWriter writer)
		{
			bool isLocalHost = Page.Request.Url.Host.StartsWith("localhost", StringComparison.CurrentCultureIgnoreCase);
			
			if(!isLocalHost)
			{
				IApplication app = Swaf.Application.currentApp;
				object companyId = app.securityMgr.currentPrincipal.additionalInfo.get("companyId");

				Swaf.BizObj.IBizObj companyInfo = app.ruleMgr.execute("getCachedCompanyInfo", companyId).CallResults as Swaf.BizObj.IBizObj;
				// The settings field must exist before the nested flag is read and cast to bool.
				if(companyInfo != null && companyInfo.containsField("settings") && (bool)companyInfo.get("settings.salesForce.pageTrackingEnabled"))
					writer.Write("<script type='text/javascript' src='https://lct.salesforce.com/sfga.js'></script><script type='text/javascript'>__sfga();</script>");
			}
		}
	}
}
