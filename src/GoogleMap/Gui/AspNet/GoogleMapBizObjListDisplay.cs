/*
 * Shows a list of business objects as markers on a Google Maps (v2 API) map in an ASP.NET page.
 * OnLoad loads the API script with the current company's map key and registers a page-ready hook.
 * showBizObjs keeps the cursor and registers a per-control JavaScript function, ClientID +
 * "mapSetup(me)", whose body getMapPointsScript builds: it clears the map, may center it, and adds
 * one createTabbedMarker call per item through createMarkerScript. getMapHtml writes the container
 * div that carries the control's settings, setupMapIcons registers the GGMapIco table that custom
 * icons are looked up in by name, and PushPin entries from inner markup supply the marker click
 * and close script.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Permissions;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;
using Swaf.Gui.AspNet2;
using Swaf.Gui;

namespace GoogleMap.Gui.AspNet
{
  /// <summary>
  /// Inner markup of the control is parsed as properties, and child elements without a property
  /// name go into PushPins.
  /// </summary>
  [ParseChildren(true, "PushPins")]
  public class GoogleMapBizObjListDisplay : Swaf.Gui.AspNet2.UserControl, IBizObjListDisplay2, IMapDisplay
  {
    /// <summary>
    /// Page-wide client hook: runs initializeGoogleMaps once the document is ready and calls
    /// GUnload when the window unloads.
    /// </summary>
    protected static String s_initOnLoad = "$(document).ready(initializeGoogleMaps);$(window).unload(function(){GUnload();});";
    protected IBizObj       m_bizObj = null;
    protected IBizObjCursor m_bizObjCursor = null;
    protected bool          m_writenMapIconSetupScript = false;
    /// <summary>
    /// Holds the marker script from the most recent setupMapPointStartupScript call, without the
    /// wrapping function.
    /// </summary>
    protected StringBuilder m_mapPointScript = null;

    public GoogleMapBizObjListDisplay() : base() { m_baseCtlType = BizProcWidgetType.other; }
    public GoogleMapBizObjListDisplay(ActiveWidget widget) : base(widget) { m_baseCtlType = BizProcWidgetType.other; }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      // Registers this control as an active widget once per WidgetId, then seeds the widget state
      // with the pin list only if the state has none yet.
      if (!BPC.ActiveWidgets.ContainsKey(WidgetId)) BPC.defineActiveWidget(new ActiveWidget(this, BPC, State));
      if (State.State["m_pinHandlers"] == null) State.State["m_pinHandlers"] = m_pinHandlers;

      IApplication app = Swaf.Application.currentApp;
      String apiKey = "";
      // The key stays empty unless the cached company info has a non-empty settings.googleMapKey,
      // in which case the URL ends in "key=&sensor=false".
      Object companyId = app.securityMgr.currentPrincipal.additionalInfo.get("companyId");
      IBizObj compBizObj = app.ruleMgr.execute("getCachedCompanyInfo", companyId).CallResults as IBizObj;
      if (compBizObj != null && compBizObj.containsField("settings.googleMapKey") && compBizObj["settings.googleMapKey"].ToString().Length > 0) apiKey = compBizObj["settings.googleMapKey"].ToString();

      String url = @"http://maps.google.com/maps?file=api&v=2&key={0}&sensor=false".Replace("{0}", apiKey);
      // Both registrations use fixed keys, and ClientScriptManager ignores repeated keys, so
      // several maps on one page load the API and the ready hook only once.
      Page.ClientScript.RegisterClientScriptInclude("AlroniaGoogleMapg1", url);
      Page.ClientScript.RegisterStartupScript(typeof(GoogleMapBizObjListDisplay), @"AlroniaGoogleMapinit", s_initOnLoad, true);
    }

    public enum PanZoomType { none, zoomOnly, smallPanZoom, panZoom, largePanZoom };

    /// <summary>
    /// Does nothing until showBizObjs has supplied a cursor; the function it registers is keyed by
    /// ClientID, so each map control gets its own setup function.
    /// </summary>
    protected virtual void setupMapPointStartupScript()
    {
      if (m_bizObjCursor != null)
      {
        StringBuilder buff = new StringBuilder(1024);
        buff.Append("function ").Append(ClientID).Append(@"mapSetup(me){");
        m_mapPointScript = new StringBuilder(1024);
        Boolean setsCenter;
        getMapPointsScript(m_mapPointScript, out setsCenter);
        buff.Append(m_mapPointScript);
        // The function returns true only when getMapPointsScript centered the map on a
        // latitude/longitude pair, not when it centered on an address.
        buff.Append("\r\nreturn ").Append(setsCenter ? "true;" : "false;");
        buff.Append(@"}");
        this.Page.ClientScript.RegisterStartupScript(typeof(GoogleMapBizObjListDisplay), this.ClientID + @"Mapinit", buff.ToString(), true);
      }
    }

    protected PanZoomType m_panZoom = PanZoomType.none;
    protected Boolean m_showMapTypes = false;
    protected Boolean m_showMarkerNav = false;
    protected String m_centerLocation = "";
    protected Int32 m_initialZoom = 5;

    public PanZoomType PanZoom
    {
      // Each settings property reads and writes through getOffline/putOffline using the name of
      // the matching protected field as the key.
      get { return (PanZoomType)getOffline("m_panZoom"); }
      set { putOffline("m_panZoom", value); }
    }

    public Boolean ShowMapTypes
    {
      get { return (Boolean)getOffline("m_showMapTypes"); }
      set { putOffline("m_showMapTypes", value); }
    }
    
    public Boolean ShowMarkerNav
    {
      get { return (Boolean)getOffline("m_showMarkerNav"); }
      set { putOffline("m_showMarkerNav", value); }
    }
    
    public String CenterAt
    {
      get { return (String)getOffline("m_centerLocation"); }
      set { putOffline("m_centerLocation", value); }
    }

    public Int32 InitialZoom
    {
      get { return (Int32)getOffline("m_initialZoom"); }
      set { putOffline("m_initialZoom", value); }
    }

    public String PrevMarkHtml
    {
      get { return (String)getOffline("m_prevMarkHtml"); }
      set { putOffline("m_prevMarkHtml", value); }
    }

    public String NextMarkHtml
    {
      get { return (String)getOffline("m_nextMarkHtml"); }
      set { putOffline("m_nextMarkHtml", value); }
    }

    public String MapWidth
    {
      get { return (String)getOffline("m_mapWidth"); }
      set { putOffline("m_mapWidth", value); }
    }

    public String MapHeight
    {
      get { return (String)getOffline("m_mapHeight"); }
      set { putOffline("m_mapHeight", value); }
    }

    protected String m_prevMarkHtml = @"Move to Previous Map Marker";
    protected String m_nextMarkHtml = @"Move to Next Map Marker";
    protected String m_mapWidth = "100%";
    protected String m_mapHeight = "650px";
    /// <summary>
    /// The same list instance is placed in widget state by OnLoad when the state has no pin list
    /// yet.
    /// </summary>
    protected List<PushPin> m_pinHandlers = new List<PushPin>();

    public List<PushPin> PushPins
    {
      get { return (List<PushPin>)getOffline("m_pinHandlers"); }
      set { putOffline("m_pinHandlers", value); }
    }

    public void setupMapIcons(IBizObjList[] ico) 
    { 
      // Uses a fixed key, so only the first call on a page registers the icon table.
      Page.ClientScript.RegisterStartupScript(typeof(GoogleMapBizObjListDisplay), @"AlroniaMapPininit", createMapIconsScript(ico).ToString(), true);
    }

    public String getMapHtml()
    { 
      StringBuilder buff = new StringBuilder(1024);
      // The two buttons move between markers on this control's map div, whose id is ClientID +
      // "map".
      if (ShowMarkerNav) buff.Append("<button type='button' onclick='moveToMapMarker($(\"#").Append(ClientID).Append("map\"),false)'>").Append(PrevMarkHtml).Append("</button>")
                        .Append("<button type='button' onclick='moveToMapMarker($(\"#").Append(ClientID).Append("map\"),true)'>").Append(NextMarkHtml).Append("</button>");

      // Settings go into the class attribute: "FullPanZoom" for any PanZoom other than none,
      // "FullMapping" for map types, then an object literal such as {location: "Boston", zoom: 5}
      // when center and zoom are both non-empty.
      buff.Append("<div id='").Append(ClientID).Append("map' class='GMapArea ");
      if (PanZoom != PanZoomType.none) buff.Append("FullPanZoom ");
      if (ShowMapTypes) buff.Append("FullMapping ");

      bool hasCenter = !Cmn.IsEmpty(CenterAt), hasZoom = !Cmn.IsEmpty(InitialZoom);
      if (hasCenter || hasZoom)
      {
        buff.Append("{");
        if (!Cmn.IsEmpty(CenterAt)) buff.Append("location: \"").Append(CenterAt).Append("\"");
        if (hasCenter && hasZoom) buff.Append(", ");
        if (hasZoom) buff.Append("zoom: ").Append(InitialZoom);
        buff.Append("}");
      }

      buff.Append("' style='width:").Append(MapWidth).Append(";height:").Append(MapHeight).Append(";'></div>");

      return buff.ToString(); 
    }

    /// <summary>
    /// Centering happens only on the first request, so a postback keeps the position the user has
    /// moved the map to.
    /// </summary>
    protected virtual Boolean shouldPositionOnFirst() { return !Page.IsPostBack; }

    /// <summary>
    /// If buff is null a local builder is used, and the script then comes back only through the
    /// return value.
    /// </summary>
    public String getMapPointsScript(StringBuilder buff, out Boolean setsCenter)
    {
      setsCenter = false;
      if(buff == null) buff = new StringBuilder(1024);

      buff.Append(@"var gmap = me.data('gmap');");
      // Clears the overlays and the stored marker list so that repeated calls do not pile up
      // markers.
      buff.Append(@"gmap.clearOverlays();me.data('markers', null);");

      // Starts true on postback, which turns off centering; on a first load the first item with
      // coordinates, or failing that an address, centers the map, and the flag then stops further
      // centering.
      Boolean preferAddressOverLatLon = !shouldPositionOnFirst();

      Char startAtLetter = 'A';
      // Letters are used only when there is more than one item; with a single item the marker uses
      // its parent's type icon or the default icon.
      Boolean multiMap = m_bizObjCursor.Source.numElements > 1;
      foreach(IBizObj mapPointSrc in m_bizObjCursor.Source)
      {
        IBizObj mapPoint = mapPointSrc["location"] as IBizObj;
        if(!preferAddressOverLatLon)
        {
          String lat = (String)mapPoint["latitude"], lon = (String)mapPoint["longitude"], address = (String)mapPoint["location"];
          if (!Cmn.IsEmpty(lat) && !Cmn.IsEmpty(lon))
          {
            preferAddressOverLatLon = true;
            buff.Append(@"gmap.setCenter(new google.maps.LatLng(").Append(jsNumber(lat)).Append(",").Append(jsNumber(lon)).Append("));");
            setsCenter = true;
          }
          else if (!Cmn.IsEmpty(address))
          {
            preferAddressOverLatLon = true;
            buff.Append(@"setGMapCenterOnLocation(me,'").Append(HttpUtility.JavaScriptStringEncode(address)).Append("');");
          }
        }

        // The letter advances only when a marker is created. If three items come in and the second
        // has no coordinates, the markers are A and B, and the parent avatars match those letters.
        if (createMarkerScript(buff, mapPointSrc, multiMap ? startAtLetter.ToString() : null))
        {
          IBizObj parent = mapPointSrc["parent"] as IBizObj;
          if (parent != null && parent.canUseField("avitarImage")) parent.put("avitarImage", @"http://www.google.com/mapfiles/marker" + startAtLetter + @".png");
          startAtLetter++;
        }
      }

      return buff.ToString();
    }

    /// <summary>
    /// Removes runs of non-word characters from type names, so "Gas Station" becomes the key
    /// GasStation in both the icon table and the marker script.
    /// </summary>
    private static Regex s_nonWord = new Regex(@"\W+");

    /// <summary>
    /// Parses with the invariant culture after trimming and writes the value in round-trip form, so
    /// " 42.50 " becomes 42.5. Text that does not parse becomes the literal NaN, which keeps the
    /// generated JavaScript valid.
    /// </summary>
    private static String jsNumber(String value)
    {
      Double d;
      if (value != null && Double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
        return d.ToString("R", CultureInfo.InvariantCulture);
      return "NaN";
    }
    /// <summary>
    /// Returns true only when both location.latitude and location.longitude are non-empty.
    /// Otherwise it emits createTabbedMarker(me, null) and returns false.
    /// </summary>
    public Boolean createMarkerScript(StringBuilder buff, IBizObj mapPoint, String letter)
    {
      Boolean isCanCreate = false;

      String lat = (String)mapPoint["location.latitude"], lon = (String)mapPoint["location.longitude"];
      if (!Cmn.IsEmpty(lat) && !Cmn.IsEmpty(lon))
      {
        isCanCreate = true;

        String ictxt = "null";
        IBizObj mapImg = mapPoint["parent"] as IBizObj;
        // A parent whose type has a mapImageName uses the GGMapIco entry registered by
        // createMapIconsScript. Otherwise a letter gives a lettered default icon, and with neither
        // the icon argument is null.
        if (mapImg != null && !Cmn.IsEmpty(mapImg["type.mapImageName"])) ictxt = @"GGMapIco." + s_nonWord.Replace(mapImg["type.name"].ToString(), @"");
        else if (letter != null) ictxt = @"function(){var x =new GIcon(new GIcon(G_DEFAULT_ICON));x.image = 'http://www.google.com/mapfiles/marker" + letter + @".png';return x;}()";

        String clickEv, closeEv;
        getClientEventsForPushPin(mapPoint, out clickEv, out closeEv);

        buff.Append(@"gmap.addOverlay(createTabbedMarker(me, new google.maps.LatLng(").Append(jsNumber(lat)).Append(",").Append(jsNumber(lon)).Append("),");
        buff.Append(@"'").Append(HttpUtility.JavaScriptStringEncode(mapPoint["location.location"].ToString())).Append("',");
        // The click script goes inside single quotes and is string-encoded by
        // getClientEventsForPushPin. The close script is placed as-is in a function body.
        buff.Append(@"'.',").Append(ictxt).Append(",'").Append(clickEv).Append("',");
        buff.Append(@"function(){").Append(closeEv).Append("}));");
      }
      else buff.Append(@"createTabbedMarker(me, null);");

      return isCanCreate;
    }

    /// <summary>
    /// Each pin's OnClick and OnClose templates are resolved against a map holding parentId (the
    /// parent's key value, when there is a parent) and meta. The results are concatenated in pin
    /// order.
    /// </summary>
    protected void getClientEventsForPushPin(IBizObj mapPoint, out String clickEvt, out String closeEvt)
    {
      FlexiMap broker = new FlexiMap();
      if(mapPoint["parent"] != null) broker[@"parentId"] = ((IBizObj)mapPoint["parent"]).KeyValue;
      broker[@"meta"] = mapPoint["meta"];

      StringBuilder b = new StringBuilder(512);
      foreach (PushPin pin in PushPins)
      {
        // A pin applies when its Meta equals the map point's meta or when its Meta is empty, so a
        // pin with an empty Meta applies to every marker.
        if (pin.Meta.CompareTo(mapPoint["meta"]) != 0 && !Cmn.IsEmpty(pin.Meta)) continue;
        b.Append(Swaf.Application.currentApp.resMgr.resolve(pin.OnClick, broker));
      }

      StringBuilder c = new StringBuilder(512);
      foreach (PushPin pin in PushPins)
      {
        if (pin.Meta.CompareTo(mapPoint["meta"]) != 0 && !Cmn.IsEmpty(pin.Meta)) continue;
        c.Append(Swaf.Application.currentApp.resMgr.resolve(pin.OnClose, broker));
      }

      // Only the click script is string-encoded, because it is placed in a quoted argument.
      clickEvt = HttpUtility.JavaScriptStringEncode(b.ToString());
      closeEvt = c.ToString();
    }

    /// <summary>
    /// Builds one GIcon per icon with a non-empty mapImageName from every non-null list. Each icon
    /// is stored as GGMapIco.&lt;name with non-word characters removed&gt;.
    /// </summary>
    public StringBuilder createMapIconsScript(IBizObjList[] mapIcons)
    {
      StringBuilder buff = new StringBuilder(1024);
      buff.Append(@"var GGMapIco = {};");

      if (mapIcons != null) foreach (IBizObjList lst in mapIcons) if (lst != null) foreach (IBizObj mapIco in lst)
          {
            if (!Cmn.IsEmpty(mapIco["mapImageName"]))
            {
              buff.Append(@"var i = new GIcon(G_DEFAULT_ICON);");
              buff.Append(@"i.image = ""http://").Append(Page.Request.Url.Host);
              if(Page.Request.Url.Port != 80) buff.Append(":").Append(Page.Request.Url.Port);
              buff.Append("/img/").Append(HttpUtility.JavaScriptStringEncode(Convert.ToString(mapIco["cacheName"]))).Append("/MapPin/").Append(HttpUtility.JavaScriptStringEncode(Convert.ToString(mapIco["mapImageName"]))).Append(@""";");
              buff.Append(@"i.iconSize = new GSize(24,37);");
              buff.Append(@"i.infoWindowAnchor = new GPoint(24,1);");
              buff.Append(@"i.iconAnchor = new GPoint(12,36);");
              buff.Append(@"GGMapIco.").Append(s_nonWord.Replace(mapIco["name"].ToString(), @"")).AppendLine(" = i;");
            }
          }

      return buff;
    }

    protected String m_dataDetailBizRule = null;
    protected String m_dataSourceBizRule = null;
    protected Object m_dataSourceBizRuleParam = null;

    public String DataDetailBizRule
    {
      get { return (String)getOffline("m_dataDetailBizRule"); }
      set { putOffline("m_dataDetailBizRule", value); }
    }

    public String DataSourceBizRule
    {
      get { return (String)getOffline("m_dataSourceBizRule"); }
      set { putOffline("m_dataSourceBizRule", value); }
    }

    public String DataSourceBizRuleParam
    {
      get { return (String)getOffline("m_dataSourceBizRuleParam"); }
      set { putOffline("m_dataSourceBizRuleParam", value); }
    }

    public event BizObjChanged BizObjAdded;
    public event BizObjChanged BizObjDeleted;
    public event BizObjSelectedInfo BizObjSelected;
    public event BizObjChanged BizObjUpdated;

    protected Boolean m_drivenByBizProc = true;
    protected Privileges m_editPriv = Privileges.Edit;

    public Boolean DrivenByBizProc
    {
      get { return (Boolean)getOffline("m_drivenByBizProc"); }
      set { putOffline("m_drivenByBizProc", value); }
    }

    public Privileges EditPrivilege
    {
      get { return (Privileges)getOffline("m_editPriv"); }
      set { putOffline("m_editPriv", value); }
    }

    protected Int32 m_maxElements = -1;
    protected Boolean m_maxElIsPercent = false;
    /// <summary>
    /// "25%" sets the percent flag and stores 25, and the getter then returns "25%". Text that is
    /// not a number makes Int32.Parse throw.
    /// </summary>
    public String MaxElements
    {
      get { return m_maxElIsPercent ? (m_maxElements + @"%") : m_maxElements.ToString(); }
      set
      {
        if (value.EndsWith("%"))
        {
          m_maxElIsPercent = true;
          m_maxElements = Int32.Parse(value.Substring(0, value.Length - 1));
        }
        else m_maxElements = Int32.Parse(value);
      }
    }

    protected Int32 realMaxElements() { return -1; }

    public IBizObj SelectedBizObj
    {
      // Selection is not tracked: the getters return null and the setters discard the value.
      get { return null; }
      set { }
    }

    public Object SelectedBizObjKeyValue
    {
      get { return null; }
      set { }
    }

    public void getSelectedBizObjs(IBizObjList selected) { }
    public void refresh() { }
    public void setSelectedBizObjs(IBizObjList selected) { }

    /// <summary>
    /// Returns without registering a script when there is no business process or page. The cursor
    /// is replaced on every call.
    /// </summary>
    public virtual void showBizObjs(IBusinessProcess bizproc, IBizObjCursor list, Boolean inContextOfOwnSelect)
    {
      if(bizproc == null || Page == null) return;
      m_bizObjCursor = list;
      setupMapPointStartupScript();
    }
        
    protected override void Render(HtmlTextWriter writer)
    {
      // Child controls are rebuilt on every render, just before the base control writes its
      // output.
      clearControls();
      createControls();

      base.Render(writer);
    }
    
    public void updateBizObjs(IBizObjCursor cur) { }
  }

  /// <summary>
  /// Marks a marker handler declared as inner markup of the map control.
  /// </summary>
  [Serializable, PersistenceMode(PersistenceMode.InnerProperty), AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
  public class PushPin
  {
    /// <summary>
    /// The empty default makes a pin apply to all markers.
    /// </summary>
    protected String m_meta = @"";
    public String Meta { get { return m_meta; } set { m_meta = value; } }

    protected String m_click = null;
    public String OnClick { get { return m_click; } set { m_click = value; } }

    protected String m_close = null;
    public String OnClose { get { return m_close; } set { m_close = value; } }
  }

}
