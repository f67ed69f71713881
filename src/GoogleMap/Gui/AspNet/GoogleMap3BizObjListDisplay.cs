/*
 * A list-display control that puts a Google map on the page. OnLoad registers the Google Maps API,
 * an embedded map script and a startup call, and Render clears and recreates the child controls
 * before the base class writes them. Its settings, including push pins parsed from the control's
 * inner markup, are read and written through getOffline and putOffline, keyed by the name of the
 * matching m_ field. showBizObjs keeps the cursor it is given, while the selection, refresh and
 * update members required by the display interfaces have empty bodies.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace GoogleMap.Gui.AspNet
{
    /// <summary>
    /// Inner markup of the control is parsed into the PushPins property, not added as child
    /// controls.
    /// </summary>
    [ParseChildren(true, "PushPins")]
    public class GoogleMap3BizObjListDisplay : Swaf.Gui.AspNet2.UserControl, IBizObjListDisplay2, IMapDisplay
    {
        /// <summary>
        /// These fields give the default settings; each matching property passes its field's name
        /// as the key to getOffline and putOffline and casts the result back to the property type.
        /// </summary>
        protected PanZoomType m_panZoom = PanZoomType.none;
        protected bool m_showMapTypes = false;
        protected bool m_showMarkerNav = false;
        protected string m_centerLocation = "";
        protected int m_initialZoom = 5;
        protected string m_prevMarkHtml = "Move to Previous Map Marker";
        protected string m_nextMarkHtml = "Move to Next Map Marker";
        protected string m_mapWidth = "100%";
        protected string m_mapHeight = "650px";
        protected List<PushPin> m_pinHandlers = new List<PushPin>();
        protected string m_dataDetailBizRule = null;
        protected string m_dataSourceBizRule = null;
        protected object m_dataSourceBizRuleParam = null;

        public GoogleMap3BizObjListDisplay() : base()
        {
            // Both constructors set the control's base widget type to other.
            m_baseCtlType = BizProcWidgetType.other;
        }
        public GoogleMap3BizObjListDisplay(ActiveWidget widget)
            : base(widget)
        {
            m_baseCtlType = BizProcWidgetType.other;
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The Maps API include is registered before the embedded GoogleMap3.js. Each include
            // key is registered only once per page, so several maps on a page still load the
            // scripts once.
            string googleMapKey = "http://maps.google.com/maps/api/js?sensor=false";
            Page.ClientScript.RegisterClientScriptInclude("AlroniaGoogleMapg1", googleMapKey);
            // GetWebResourceUrl resolves this name against the assembly's embedded resources, so
            // it has to match the resource's manifest name exactly.
            string gmaps = Page.ClientScript.GetWebResourceUrl(typeof(GoogleMap3BizObjListDisplay), "SolveLio.GoogleMap.Gui.AspNet.script.GoogleMap3.js");
            Page.ClientScript.RegisterClientScriptInclude("AlroniaGoogleMap", gmaps);

            // Queues a call to initializeGoogleMaps through jQuery's $(document).ready, so it runs
            // only after the page's elements exist.
            Page.ClientScript.RegisterStartupScript(typeof(GoogleMap3BizObjListDisplay), "AlroniaGoogleMapinit", s_initOnLoad, true);
        }

        protected static string s_initOnLoad = "$(document).ready(initializeGoogleMaps);";

        public enum PanZoomType
        {
            none,
            zoomOnly,
            smallPanZoom,
            panZoom,
            largePanZoom
        }
        public PanZoomType PanZoom
        {
            get { return (PanZoomType)getOffline("m_panZoom"); }
            set { putOffline("m_panZoom", value); }
        }

        public bool ShowMapTypes
        {
            get { return (bool)getOffline("m_showMapTypes"); }
            set { putOffline("m_showMapTypes", value); }
        }

        public bool ShowMarkerNav
        {
            get { return (bool)getOffline("m_showMarkerNav"); }
            set { putOffline("m_showMarkerNav", value); }
        }
        public string CenterAt
        {
            get { return (string)getOffline("m_centerLocation"); }
            set { putOffline("m_centerLocation", value); }
        }
        public int InitialZoom
        {
            get { return (int)getOffline("m_initialZoom"); }
            set { putOffline("m_initialZoom", value); }
        }
        public string PrevMarkHtml
        {
            get { return (string)getOffline("m_prevMarkHtml"); }
            set { putOffline("m_prevMarkHtml", value); }
        }
        public string NextMarkHtml
        {
            get { return (string)getOffline("m_nextMarkHtml"); }
            set { putOffline("m_nextMarkHtml", value); }
        }
        public string MapWidth
        {
            get { return (string)getOffline("m_mapWidth"); }
            set { putOffline("m_mapWidth", value); }
        }
        public string MapHeight
        {
            get { return (string)getOffline("m_mapHeight"); }
            set { putOffline("m_mapHeight", value); }
        }
        public List<PushPin> PushPins
        {
            get { return (List<PushPin>)getOffline("m_pinHandlers"); }
            set { putOffline("m_pinHandlers", value); }
        }
        public string DataDetailBizRule
        {
            get { return (string)getOffline("m_dataDetailBizRule"); }
            set { putOffline("m_dataDetailBizRule", value); }
        }
        public string DataSourceBizRule
        {
            get { return (string)getOffline("m_dataSourceBizRule"); }
            set { putOffline("m_dataSourceBizRule", value); }
        }
        public string DataSourceBizRuleParam
        {
            get { return (string)getOffline("m_dataSourceBizRuleParam"); }
            set { putOffline("m_dataSourceBizRuleParam", value); }
        }
        public event BizObjChanged BizObjAdded;
        public event BizObjChanged BizObjDeleted;
        public event BizObjSelectedInfo BizObjSelected;
        public event BizObjChanged BizObjUpdated;

        // --- properties
        protected IBizObj m_bizObj = null;
        protected IBizObjCursor m_bizObjCursor = null;
        protected bool m_drivenByBizProc = true;
        /// <summary>
        /// By default both the Add and Edit privilege flags are combined.
        /// </summary>
        protected Privileges m_editPriv = Privileges.Add | Privileges.Edit;
        public bool DrivenByBizProc
        {
            get { return (bool)getOffline("m_drivenByBizProc"); }
            set { putOffline("m_drivenByBizProc", value); }
        }
        public Privileges EditPrivilege
        {
            get { return (Privileges)getOffline("m_editPriv"); }
            set { putOffline("m_editPriv", value); }
        }
        protected int m_maxElements = -1;
        protected bool m_maxElIsPercent = false;
        /// <summary>
        /// Accepts either a plain count or a percentage: "25%" sets the percent flag and stores 25,
        /// while "40" stores 40. Text that is not an integer makes int.Parse throw a
        /// FormatException.
        /// </summary>
        public string MaxElements
        {
            get
            {
                if (m_maxElIsPercent)
                    return m_maxElements + "%";
                return m_maxElements.ToString();
            }
            set
            {
                if (value.EndsWith("%"))
                {
                    m_maxElIsPercent = true;
                    m_maxElements = int.Parse(value.Substring(0, value.Length - 1));
                }
                else
                    m_maxElements = int.Parse(value);
            }
        }
        protected int realMaxElements()
        {
            return -1;
        }
 
        /// <summary>
        /// SelectedBizObj and SelectedBizObjKeyValue always read as null and discard anything
        /// assigned to them.
        /// </summary>
        public IBizObj SelectedBizObj
        {
            get { return null; }
            set { }
        }
        public object SelectedBizObjKeyValue
        {
            get { return null; }
            set { }
        }
        public void getSelectedBizObjs(IBizObjList selected)
        {
        }
        public void refresh()
        {
        }
        public void setSelectedBizObjs(IBizObjList selected)
        {
        }
        public virtual void showBizObjs(IBusinessProcess bizproc, IBizObjCursor list, bool inContextOfOwnSelect)
        {
            // Returns without storing anything when there is no business process or the control
            // isn't on a page. Otherwise it keeps the cursor in m_bizObjCursor.
            if (bizproc == null || Page == null)
                return; // generated control metadata only so return
            
            m_bizObjCursor = list;
        }

        // --- IWidget

        protected override void Render(HtmlTextWriter writer)
        {
            // Children are cleared and created again on every render, just before the base class
            // writes them out.
            clearControls();
            createControls();
            base.Render(writer);
        }
        public void updateBizObjs(IBizObjCursor cur)
        {
        }

        /// <summary>
        /// Option to set various map icons.
        /// </summary>
        public void setupMapIcons(IBizObjList[] ico)
        {
        }
    }
}
