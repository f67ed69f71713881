using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Alronia.Gui.AspNet;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

namespace Alronia.Gui.AspNet.Ajax
{
    /// <summary>
    /// Map display whose pushpin selection and refresh travel through Pelvoto Ajax events instead of
    /// full postbacks.
    /// </summary>
    public class PelvotoGoogleMapBizObjListDisplay : GoogleMap.Gui.AspNet.GoogleMapBizObjListDisplay, IAjaxClientControl, IWidget
    {
        public PelvotoGoogleMapBizObjListDisplay () : base () { }
        public PelvotoGoogleMapBizObjListDisplay (ActiveWidget widget) : base (widget) { }

        private bool m_myPushPinSelectEvent = false;

        protected override void OnLoad (EventArgs e)
        {
            base.OnLoad (e);
            // The setup script template gets the control's client id and the parent bizproc id put
            // in before being registered to run at page start.
            string script = Swaf.AssRez.Instance.getRezString (
                "Alronia.Gui.AspNet.Ajax.script.GoogleMapSetupScript.js");
            Hashtable dict = new Hashtable ();
            dict ["ClientId"] = this.ClientID;
            dict ["BizProcId"] = BizProc.BizProc.Id;
            script = Swaf.Application.globalApp.resMgr.resolve (script, dict);
            // The key includes WidgetId so several maps on one page each register their own setup
            // script.
            Page.ClientScript.RegisterStartupScript (typeof (PelvotoGoogleMapBizObjListDisplay),
                "Setup" + WidgetId, script, true);
        }

        protected bool m_isPartOfParentAjaxControl = false;

        // IAjaxClientControl
        public bool IsPartOfParentAjaxControl
        {
            get { return m_isPartOfParentAjaxControl; }
            set { m_isPartOfParentAjaxControl = value; }
        }

        public override string ContentName
        {
            get
            {
                string name = base.ContentName;
                // Intercept old name to content pool for backwards with existing content mappings
                if (name.CompareTo ("Alronia.Gui.AspNet.Ajax.PelvotoGoogleMapBizObjListDisplay") == 0)
                    return "GoogleMap.Gui.AspNet.GoogleMapBizObjListDisplay";
                else
                    return name;
            }
            set { base.ContentName = value; }
        }

        protected ActiveBizProc BizProc
        {
            get
            {
                if (m_activeBizProc == null)
                {
                    // find the parent bizproc using the parentId list
                    // The current design only uses one parent bizproc, so take first in list to begin
                    string activeBizProcId = null;
                    // Only the first parent bizproc id is used; an absent bizproc throws instead
                    // of returning null.
                    if (State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
                        activeBizProcId = (State.ParentBizProcIds [0] as string);
                    if (activeBizProcId != null)
                        m_activeBizProc = BPC.getActiveBizProc (activeBizProcId);
                    // Now check if we are still missing the parent, this would indicate malformed html
                    // or usage by someone to try to avoid the parentId interface - something we don't want to allow
                    if (m_activeBizProc == null)
                        throw new Swaf.BaseException (string.Format (
                            "Cannot find parent bizproc for bizObjListDisplay {0} using parent id of {1}",
                            WidgetId, activeBizProcId));
                }
                return m_activeBizProc;
            }
        }
        private ActiveBizProc m_activeBizProc = null;

        protected override bool shouldPositionOnFirst ()
        {
            // For this map implementation, since it is Ajax, always preserve active selection
            return !((IPelvotoPage) Page).IsAjaxEvent;
        }

        // IActive interface from Alronia.Gui.AspNet.Ajax
        private bool m_createActiveOnLoad = true;

        public bool CreateOnLoad
        {
            set { m_createActiveOnLoad = value; }
        }

        // IClientState interface
        public void setState (XmlElement clientState) { /* Our Init script always uses current BizObj state from server, so nothing */ }

        public void getState (XmlElement clientState, string pageHtml)
        {
            // When this map itself raised the selection, no new point script goes back, so the map
            // is not redrawn under the pin the user clicked.
            if (!m_myPushPinSelectEvent)
            {
                StringBuilder script = new StringBuilder (1024);
                script.Append ("var me = $('#").Append (this.ClientID).Append ("map');");
                bool hasPoints = false;
                clientState.SetAttribute ("script", getMapPointsScript (script, out hasPoints));
            }
        }

        // IAjaxServerControl interface
        public void processAjaxEvent (XmlElement eventInfo)
        {
            // Any page level handling needs to go into AjaxPage to look up and refer to controls directly by type here
            // otherwise, BizProcs can manage all other communication up and down through WebService with the relevant AjaxClientControl
            // using BizObjListener
            if (eventInfo.GetAttribute ("event").CompareTo ("bizObjSelected") == 0)
            {
                // Set before selectBizObj so the getState that follows in this request skips
                // sending map points.
                m_myPushPinSelectEvent = true;
                string id = eventInfo.GetAttribute ("value");
                ActiveBizProc activeBizProc = BPC.getActiveBizProc (State.ParentBizProcIds [0]);
                // Passing this control as the source lets the bizproc tell this selection apart
                // from others.
                activeBizProc.BizProc.selectBizObj (id, this);
            }
        }

        // Asynchronous item needs to return true here
        public bool NeedToGenerateHtmlWithServerControls { get { return false; } }
    }

    [PersistenceMode (PersistenceMode.InnerProperty)]
    [System.Web.AspNetHostingPermission (System.Security.Permissions.SecurityAction.Demand,
        Level = System.Web.AspNetHostingPermissionLevel.Minimal)]
    [Serializable]
    public class PushPin : GoogleMap.Gui.AspNet.PushPin
    {
        public PushPin () : base () { }
    }

    public class ScriptMap : Dictionary<string, string>
    {
        public ScriptMap () : base () { }
    }
}
