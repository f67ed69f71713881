/*
 * Rewrites incoming request paths so that friendly URLs reach the real pages under /std. At
 * startup it sets resource macros for the database, commerce and SMTP ports from environment
 * variables. On each request it asks the getCompanyFromDomainName rule which company owns the
 * request's domain. If that company has a settings.sitePath, the site path replaces the matched
 * URL prefix; if no pattern matches, the site path is added in front of the path. Article,
 * product, yellow pages, blog and RSS paths are tested in a fixed order, and the first match
 * becomes the query string.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Text.RegularExpressions;
using System.IO;
using Swaf.Gui.AspNet2;
using Swaf;

using Swaf.BizObj;
using Swaf.Gui;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;


public partial class AlroniaGlobal : AspNetGlobal {
	/// <summary>
	/// Group 1 is the path before /rss and group 2 is the feed id, so "/x/rss/news.aspx" gives "/x"
	/// and "news".
	/// </summary>
	protected static Regex s_rss = new Regex( @"(.*?)/rss/([^/]+?)\.aspx$", RegexOptions.IgnoreCase );
	protected static Regex s_articleOnly = new Regex( @"(.*?)/articles/([^/]+?)\.aspx$", RegexOptions.IgnoreCase );
	/// <summary>
	/// Group 2 stops at the first underscore, so "/articles/12_34.aspx" gives the parent id "12"
	/// and the article id "34".
	/// </summary>
	protected static Regex s_articleWithPid = new Regex( @"(.*?)/articles/([^_]+?)_([^/]*?)\.aspx$", RegexOptions.IgnoreCase );
	protected static Regex s_productOnly = new Regex( @"(.*?)/products/([^/]+?)\.aspx$", RegexOptions.IgnoreCase );
	protected static Regex s_productWithPid = new Regex( @"(.*?)/products/([^/]+?)_([^/]+?)\.aspx$", RegexOptions.IgnoreCase );
	protected static Regex s_yellowPages = new Regex( @"(.*?)/YellowPages/([^/]+?)\.aspx$", RegexOptions.IgnoreCase );
	protected static Regex s_blogPages = new Regex( @"(.*?)/Blogs/([^/]+?)\.aspx$", RegexOptions.IgnoreCase );
	protected static Regex s_companyNameUrl = new Regex( @"[^.]*\.([^.]+)\.", RegexOptions.IgnoreCase );

	public string AppConfigFileName {
		get {
			return @"\configFiles\LDCWebApplication.xml";
		}
	}

	public override void Application_Start(Object sender, EventArgs e) {
		// The base startup runs first, because the macro calls below use the application's
		// resource manager.
		base.Application_Start(sender, e);
		// tools/site.sh runs the SQL Server stand-in on the port it names here
		string dbPort = Environment.GetEnvironmentVariable("SITE_DB_PORT");
		// Each port macro is defined only when its environment variable is non-empty.
		if (!Cmn.IsEmpty(dbPort))
			((Swaf.Resource.ResourceManager)Swaf.Application.globalApp.resMgr).defineMacro("SqlServerPort", dbPort);
		// and the commerce stand-in (payment gateways etc., configFiles/Commerce.xml) on this one
		string commercePort = Environment.GetEnvironmentVariable("SITE_COMMERCE_PORT");
		if (!Cmn.IsEmpty(commercePort))
			((Swaf.Resource.ResourceManager)Swaf.Application.globalApp.resMgr).defineMacro("CommercePort", commercePort);
		// Stores the resolved service URL in AppDomain data so code elsewhere can read it with
		// GetData.
		AppDomain.CurrentDomain.SetData("AmazonEcsServiceUrl", Swaf.Application.globalApp.resMgr.resolve("$AmazonEcsServiceUrl$"));
		// and the SMTP server the site's mail goes to (configFiles/Messaging.xml) on this one
		string smtpPort = Environment.GetEnvironmentVariable("SITE_SMTP_PORT");
		if (!Cmn.IsEmpty(smtpPort))
			((Swaf.Resource.ResourceManager)Swaf.Application.globalApp.resMgr).defineMacro("SmtpPort", smtpPort);
	}

	public void Application_AuthorizeRequest(Object sender, EventArgs e) {
		// Extract the ha vhost from the url
		HttpContext context = HttpContext.Current;
		string url = context.Request.Path;
		string fixedUrl = url;
		string sitePath = "";
		IResults results = Swaf.Application.globalApp.ruleMgr.execute("getCompanyFromDomainName", context.Request.Url);
		CompanyDomainInfo domainInfo = results.CallResults as CompanyDomainInfo;
		IBizObj webSite = domainInfo == null ? null : domainInfo.Company;
		// If there is a company and a company url to use we will return the url for that company
		if (webSite != null && Cmn.IsEmpty(webSite["settings.sitePath"]) == false && url != "/AjaxRequestHandler.aspx" && url != "/PelvotoLiveStreamHandler.aspx" && url.ToLower().EndsWith(".aspx")) {
			sitePath = webSite["settings.sitePath"].ToString();
			m_usingCompanyUrl = true;
		}

		Match match;
		// The "with pid" pattern is tested before the plain one, since "12_34" would also match
		// the plain pattern as a single id.
		if ((match = s_articleWithPid.Match(url)).Success == true) {
			fixedUrl = String.Format("{0}/std/ArticleView.aspx?gArt1pid={1}&gArt1id={2}", Cmn.IsEmpty(sitePath) ? match.Groups[1].Value : sitePath, match.Groups[2].Value, match.Groups[3].Value);
		} else if ((match = s_articleOnly.Match(url)).Success == true) {
			// Without a separate parent id, the one captured value is used for both the pid and
			// the id parameters.
			fixedUrl = String.Format("{0}/std/ArticleView.aspx?gArt1pid={1}&gArt1id={1}", Cmn.IsEmpty(sitePath) ? match.Groups[1].Value : sitePath, match.Groups[2].Value);
		} else if ((match = s_productWithPid.Match(url)).Success == true) {
			fixedUrl = String.Format("{0}/std/ProductView.aspx?pArt1pid={1}&pArt1id={2}", Cmn.IsEmpty(sitePath) ? match.Groups[1].Value : sitePath, match.Groups[2].Value, match.Groups[3].Value);
		} else if ((match = s_productOnly.Match(url)).Success == true) {
			fixedUrl = String.Format("{0}/std/ProductView.aspx?pArt1pid={1}&pArt1id={1}", Cmn.IsEmpty(sitePath) ? match.Groups[1].Value : sitePath, match.Groups[2].Value);
		} else if ((match = s_yellowPages.Match(url)).Success == true) {
			fixedUrl = String.Format("{0}/std/YellowPages.aspx?gArt2id={1}", Cmn.IsEmpty(sitePath) ? match.Groups[1].Value : sitePath, match.Groups[2].Value);
		} else if ( m_usingCompanyUrl == false && String.Compare( url, "/yellowpages.aspx", true ) == 0 ) {
			fixedUrl = "/std/YellowPages.aspx";
		} else if ((match = s_blogPages.Match(url)).Success == true) {
			fixedUrl = String.Format("{0}/std/Blog.aspx?bArtid={1}", Cmn.IsEmpty(sitePath) ? match.Groups[1].Value : sitePath, match.Groups[2].Value);
		} else if ((match = s_rss.Match(url)).Success == true) {
			// RSS paths keep their own prefix (group 1) and never use the company site path.
			fixedUrl = String.Format("{0}/std/Rss.aspx?id={1}", match.Groups[1].Value, match.Groups[2].Value);
		} else if (Cmn.IsEmpty(sitePath) == false && url.StartsWith(sitePath) == false) {
			fixedUrl = sitePath + url;
		}

		// Passing true rebases the client path to the rewritten location.
		context.RewritePath ( fixedUrl, true );
	}
}
