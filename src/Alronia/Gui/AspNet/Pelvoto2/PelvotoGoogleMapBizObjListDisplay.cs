/*
 * A Google map list display adapted to Pelvoto AJAX pages. On load it registers a shared client
 * script include and a startup setup script, filling that script's placeholders with the control's
 * client id and the parent business process id. The parent process is found on first use from the
 * first parent id in widget state, then cached. When an AJAX "bizObjSelected" event arrives,
 * processAjaxEvent selects that bizobj in the parent process and sets a flag, and getState then
 * skips sending the map points script back to the client.
 */
using System;
using System.Text;
using System.Collections;
using System.Web;
using System.Xml;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace Alronia.Gui.AspNet.Pelvoto2
{
public class PelvotoGoogleMapBizObjListDisplay : GoogleMap.Gui.AspNet.GoogleMapBizObjListDisplay, IPelvotoClientControl, Swaf.Gui.IWidget
{
	public PelvotoGoogleMapBizObjListDisplay() 
	{
	}

	public PelvotoGoogleMapBizObjListDisplay(Swaf.Gui.ActiveWidget widget) : base(widget)
	{
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);

		// include global script
		string globalScriptUrl = Page.ClientScript.GetWebResourceUrl(typeof(PelvotoGoogleMapBizObjListDisplay), "SolveLio.Alronia.Gui.AspNet.Pelvoto2.script.GoogleMapGlobalScript.js");
		// The include key is fixed, so several maps on one page register the shared script only
		// once.
		Page.ClientScript.RegisterClientScriptInclude("AlroniaNitGoogleMap", globalScriptUrl);

		// include on-load setup script code
		string onloadSetupScript = Swaf.AssRez.Instance.getRezString("Alronia.Gui.AspNet.Pelvoto2.script.GoogleMapSetupScript.js");
		Hashtable ht = new Hashtable();
		ht["ClientId"] = this.ClientID;
		// Reading BizProc throws BaseException if no parent process can be found, so loading fails
		// for a map without one.
		ht["BizProcId"] = this.BizProc.BizProc.Id;
		onloadSetupScript = Swaf.Application.globalApp.resMgr.resolve(onloadSetupScript, ht);
		// The key includes WidgetId, so each map on the page gets its own setup script.
		Page.ClientScript.RegisterStartupScript(typeof(PelvotoGoogleMapBizObjListDisplay), "Setup" + WidgetId, onloadSetupScript, true);
	}

	public override string ContentName
	{
		get
		{
			string contentName = base.ContentName;
			// Only this class's own full name is swapped for the base map display's name, so that
			// content is reused; every other name passes through unchanged.
			if(contentName.CompareTo("Alronia.Gui.AspNet.Pelvoto2.PelvotoGoogleMapBizObjListDisplay") == 0)
				return "GoogleMap.Gui.AspNet.GoogleMapBizObjListDisplay";
			return contentName;
		}
		set
		{
			base.ContentName = value;
		}
	}

	/// <summary>
	/// Looked up on first read from the first entry of State.ParentBizProcIds and kept in
	/// m_activeBizProc; throws BaseException when that list is null or empty or the lookup returns
	/// nothing.
	/// </summary>
	protected Swaf.Gui.ActiveBizProc BizProc
	{
		get
		{
			if(m_activeBizProc == null)
			{
				string bizprocId = null;
				if(State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
					bizprocId = (string)State.ParentBizProcIds[0];
				if(bizprocId != null)
					m_activeBizProc = BPC.getActiveBizProc(bizprocId);
				if(m_activeBizProc == null)
					throw new Swaf.BaseException(string.Format("Cannot find parent bizproc for bizObjListDisplay {0} using parent id of {1}", WidgetId, bizprocId));
			}
			return m_activeBizProc;
		}
	}

	/// <summary>
	/// Set by processAjaxEvent for a bizObjSelected event, which makes getState leave the script
	/// attribute unset.
	/// </summary>
	private bool m_myPushPinSelectEvent;
	private Swaf.Gui.ActiveBizProc m_activeBizProc;
	private bool m_createActiveOnLoad = true;


	#region overrides

	protected override bool shouldPositionOnFirst()
	{
		// Positioning on the first item happens on full page requests only, never during an AJAX
		// event.
		return !((IPelvotoPage)this.Page).IsAjaxEvent;
	}

	#endregion overrides

#region IPelvotoClientControl implementation

	public bool CreateOnLoad
	{
		set	{ m_createActiveOnLoad = value;}
	}

	public void setState(System.Xml.XmlElement clientState)
	{
	}

	public void getState(System.Xml.XmlElement clientState, string pageHtml)
	{
		if(!m_myPushPinSelectEvent)
		{
			StringBuilder sb = new StringBuilder(1024);
			// The built script begins by binding me to the jQuery lookup of the element whose id
			// is the client id followed by "map".
			sb.Append("var me = $('#").Append(this.ClientID).Append("map');");
			clientState.SetAttribute("script", getMapPointsScript(sb, out bool setsCenter));
		}
	}

	public void processAjaxEvent(System.Xml.XmlElement eventInfo)
	{
		// Events with any other name are ignored.
		if(eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
		{
			m_myPushPinSelectEvent = true;
			string bizObjKey = eventInfo.GetAttribute("value");
			Swaf.Gui.ActiveBizProc abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			abp.BizProc.selectBizObj(bizObjKey, this);
		}
	}

#endregion IPelvotoClientControl implementation

#region IControlEvents

	public bool NeedToGenerateHtmlWithServerControls
	{
		get {return false;}
	}

#endregion IControlEvents

}

[AspNetHostingPermission(System.Security.Permissions.SecurityAction.Demand, Level=AspNetHostingPermissionLevel.Minimal)]
[Serializable]
[PersistenceMode(PersistenceMode.InnerProperty)]
public class PushPin : GoogleMap.Gui.AspNet.PushPin
{
#region constructors

	public PushPin()
	{

	}

#endregion constructors

}
}
