/*
 * Writes the RSS XML that the getArticleRss rule builds for the id in the query string. The
 * response always ends, and it is empty when no id is given.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Swaf;
using Swaf.BizRule;
using Swaf.BizObj;

public partial class RssPage : System.Web.UI.Page {
    protected void Page_Load(object sender, EventArgs e) {

        Response.ContentType = "text/xml";
        String id = Request["id"];

        if (id != null) {
            Uri currentUrl = Request.Url;
            IApplication theApp = Swaf.Application.currentApp;

            string companyUrl = currentUrl.AbsoluteUri.Substring(0, currentUrl.AbsoluteUri.IndexOf(currentUrl.AbsolutePath));

            // The company's sitePath macro is resolved before formatting; {0} becomes the scheme
            // and host, and {1} becomes the feed id.
            string bizRsslUrlVal = String.Format(theApp.resMgr.resolve("{0}$CmpSetting(sitePath)$/rss/{1}.aspx"), companyUrl, id);
            Uri bizRssUrl = new Uri(bizRsslUrlVal);

            IResults res = theApp.ruleMgr.execute("getArticleRss", id, bizRssUrl);
            string strRss = res.CallResults as string;

            Response.Write(strRss);
        }
        Response.End();
    }

}
