/*
 * Sends each load of this page to a handler built around the page, which checks the request for an
 * Ajax call, processes it and writes the reply to the response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public partial class PelvotoLiveStreamHandler : System.Web.UI.Page {

	protected global::System.Web.UI.HtmlControls.HtmlForm form1;

	protected void Page_Load( object sender, EventArgs e ) {
		Alronia.Gui.AspNet.Pelvoto2.PrisatorXmlDataHandler handler = new Alronia.Gui.AspNet.Pelvoto2.PrisatorXmlDataHandler( this );
		handler.checkForAndProcessAjaxRequest ( Request, Response );
	}
}
