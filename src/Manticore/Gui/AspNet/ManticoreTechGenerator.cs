using System;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;

namespace Manticore.Gui.AspNet
{
	/// <summary>
	/// Renders the script code required by ManticoreTech.
	/// </summary>
	[System.Web.UI.ToolboxData("<{0}:ManticoreTechGenerator runat=server></{0}:ManticoreTechGenerator>")]
	public class ManticoreTechGenerator : System.Web.UI.WebControls.WebControl
	{
		/// <summary>
		/// <see cref="Control.Render">Writes the control.</see>
		/// </summary>
		/// <param name="writer">The HTML writer.</param>
		protected override void Render(System.Web.UI.HtmlTextWriter writer) 
		{
			// The script is left out when the site is browsed through a localhost host name.
			if( !this.Page.Request.Url.Host.StartsWith("localhost", StringComparison.CurrentCultureIgnoreCase) )
			{
				// get the company id of the current user.
				IApplication app = Application.currentApp;
				// The company id comes from the current principal; the cached company info is
				// looked up by it.
				object companyId = app.securityMgr.currentPrincipal.additionalInfo.get("companyId");
				// get the company info
				IBizObj compObj = app.ruleMgr.execute("getCachedCompanyInfo", companyId).CallResults as IBizObj;

				// Nothing is written when the company has no tracking settings.
				if( compObj != null && compObj.containsField("settings.manticoreTech") && compObj["settings.manticoreTech"] != null )
				{
					IBizObj mtInfo = compObj["settings.manticoreTech"] as IBizObj;
					string siteId = mtInfo["id"].ToString();
					string key = mtInfo["key"].ToString();
					string grpId = mtInfo["groupId"].ToString();
					// All three values must be non-empty; otherwise no script is written.
					if( siteId.Length > 0 && key.Length > 0 && grpId.Length > 0 )
					{
						// The order matters: the variables are set first, then the API file loads,
						// and last mtcGO runs.
						writer.Write(String.Format( s_script1, grpId, siteId, key ));
						writer.Write(s_script2);
						writer.Write(s_script3);
					}
				}
			}

			
		}

		/// <summary>
		/// Script part with Values for site id and key, and group.
		/// </summary>
		protected static string s_script1 = @"
            <script language='JavaScript'>
                //<!--
                    var MTC_GROUP=""{0}"";var MTC_ID=""{1}"";var MTC_Key=""{2}"";
                //-->
            </script>";

		/// <summary>
		/// Script part - Site cover code.
		/// </summary>
		protected static string s_script2 = @"
            <script language='JavaScript'>var MTCjsv;</script>
            <script language='JavaScript1.0'>MTCjsv='1.0';</script> 
            <script language='JavaScript1.1'>MTCjsv='1.1';</script> 
            <script language='JavaScript1.2'>MTCjsv='1.2';</script>
            <script language='JavaScript1.3'>MTCjsv='1.3';</script>
            <script language='JavaScript1.4'>MTCjsv='1.4';</script>
            <script language='JavaScript1.5'>MTCjsv='1.5';</script>
            <script language='JavaScript1.6'>MTCjsv='1.6';</script>
            <script language='JavaScript1.7'>MTCjsv='1.7';</script>
            <script language='JavaScript' src='/js/mtcJSAPI.js'></script>";

		/// <summary>
		/// Script part with call to mtcGO
		/// </summary>
		protected static string s_script3 = @"
            <script language='JavaScript'>
                //<!--
                    mtcGO();
                //-->
            </script>";
	}
}
