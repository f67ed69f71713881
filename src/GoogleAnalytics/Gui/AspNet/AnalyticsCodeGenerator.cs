/*
 * Writes the Google Analytics tracking script into the page for the current user's company, unless
 * the request host begins with "localhost" (checked without regard to case). The account code
 * comes from the company's "settings.analyticsCode" field, which is fetched through the
 * "getCachedCompanyInfo" business rule using the principal's "companyId". UseDebugScripts decides
 * which script file the page loads.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace GoogleAnalytics.Gui.AspNet
{
    [ToolboxData("<{0}:AnalyticsCodeGenerator runat=server></{0}:AnalyticsCodeGenerator>")]
    public class AnalyticsCodeGenerator : System.Web.UI.WebControls.WebControl
	{
        protected bool m_useDebugScripts = false;

        /// <summary>
        /// In this format template, {0} gets the account code and {1} gets the script path. With
        /// UseDebugScripts set, the page loads google-analytics.com/u/ga_debug.js, and otherwise
        /// ga.js; the host prefix follows the page's http or https protocol.
        /// </summary>
        protected static string s_script =
@"
<script type=""text/javascript"">
var gaJsHost = ((""https:"" == document.location.protocol) ? ""https://ssl."" : ""http://www."");
document.write(unescape(""%3Cscript src='"" + gaJsHost + ""google-analytics.com/{1}.js' type='text/javascript'%3E%3C/script%3E""));
</script>
<script type=""text/javascript"">
var pageTracker = _gat._getTracker(""{0}"");
pageTracker._initData();
pageTracker._trackPageview();
</script>";

        [System.ComponentModel.Category("Appearance")]
        public bool UseDebugScripts
        {
            get { return m_useDebugScripts; }
            set { m_useDebugScripts = value; }
        }

		protected override void Render(HtmlTextWriter writer)
		{
            // Don't render the script for localhost
            if (!Page.Request.Url.Host.StartsWith("localhost", System.StringComparison.CurrentCultureIgnoreCase))
            {
                IApplication app = Swaf.Application.currentApp;
                object principalCompanyId = app.securityMgr.currentPrincipal.additionalInfo.get("companyId");
                IBizObj bizObj = app.ruleMgr.execute("getCachedCompanyInfo", principalCompanyId).CallResults as IBizObj;
                // Nothing is written when the company record is missing, lacks the field, or holds
                // an empty code.
                if (bizObj != null && bizObj.containsField("settings.analyticsCode") && bizObj["settings.analyticsCode"].ToString().Length > 0)
                {
                    var accountCode = bizObj["settings.analyticsCode"].ToString();
                    writer.Write(string.Format(s_script, accountCode, UseDebugScripts ? "u/ga_debug" : "ga"));
                }
            }
		}
	}

}
