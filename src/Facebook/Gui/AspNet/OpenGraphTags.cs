/*
 * Renders Open Graph and Facebook meta tags for a business object passed in through displayBizObj.
 * On load it registers itself with the page's coordinator as an active widget, creating its
 * offline state the first time that state is read. At render time it writes one meta element for
 * each non-empty value. The values come from three places: the stored tags object, the current
 * company's facebook settings and the company name. The company is looked up again through the
 * cached company rule on every access. Nothing renders until displayBizObj has accepted an object.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Security;
using Swaf.BizRule;
using Swaf.BizObj;

namespace Facebook.Gui.AspNet {
	/// <summary>
	/// control for rendering Open Graph meta tags
	/// </summary>
	[ToolboxData("<{0}:SalesForceGenerator runat=server></{0}:SalesForceGenerator>")]
	public class OpenGraphTags : WebControl, IBizObjDisplay, IWidget {

		//
		// fields
		//
		#region fields

		protected IBizObj m_tags;

		protected string m_parentBizProcId = null;
		protected BizProcWidgetType m_type = BizProcWidgetType.other;

		#endregion
		
		//
		// constructors
		//
		#region constructors/etc
		public OpenGraphTags() {}
		
		public OpenGraphTags(ActiveWidget widget) {}
		#endregion

		//
		// methods
		//
		#region methods

		//
		// page events
		//
		protected override void OnLoad(EventArgs e) {            
			base.OnLoad(e);
			// Reading State here creates the widget's offline state and adds it to BPC the first
			// time this control loads.
			BPC.defineActiveWidget(new ActiveWidget(this, BPC, State));
        }
		
		protected override void Render(HtmlTextWriter writer) {
            if(m_tags != null) {
                // m_tags is set only in displayBizObj, so that call must come before rendering for
                // any tag to appear.
                writeTag(writer, "og:title", m_tags["title"]);
                writeTag(writer, "og:type", m_tags["type"]);
                writeTag(writer, "og:image", m_tags["image"]);
                // Settings and ActiveCompany each execute the company rule again, so one render
                // runs that lookup several times.
                writeTag(writer, "fb:admins", Settings["adminIds"]);
                writeTag(writer, "fb:app_id", Settings["appId"]);
                writeTag(writer, "og:site_name", ActiveCompany["name"]);
                writeTag(writer, "og:url", m_tags["url"]);
            }
        }

        protected void writeTag(HtmlTextWriter w, string name, object val) {
            // Null or empty values produce no element at all. Only double quotes are escaped, so a
            // title of Say "hi" becomes content="Say &quot;hi&quot;".
            if(!Cmn.IsEmpty(val)) {
                w.Write("<meta property=\"");
                w.Write(name);
                w.Write("\" content=\"");
                w.Write(val.ToString().Replace("\"", "&quot;"));
                w.WriteLine("\" />");
            }
        }
		#endregion

		//
		// properties
		//
		#region properties

        protected IBizObj ActiveCompany {
            get {
                IApplication app = Application.currentApp;  
                // The company id comes from the current principal's additional info, not from the
                // displayed object.
                object companyId = app.securityMgr.currentPrincipal.additionalInfo.get("companyId");
                return app.ruleMgr.execute("getCachedCompanyInfo", companyId).CallResults as IBizObj;
            }
        }

        protected IBizObj Settings {
            get {
                return (IBizObj)ActiveCompany["settings.facebook"];
            }
        }

        protected virtual bool UsingFacebook {
            get {
                return !Cmn.IsEmpty(Settings["appId"]);
            }
        }

		protected BizProcCoordinator BPC {
			get {
				return Page is IPage ? ((IPage)Page).BPC : null;
			}
		}
	
		protected WidgetOfflineState State {
			get {
				WidgetOfflineState widgetState = BPC == null ? null : BPC.getWidgetOfflineState(WidgetId);			
				// State is created once per WidgetId; later reads return what BPC already holds.
				// Parent ids and widget type are copied from the properties only at creation.
				if(widgetState == null && BPC != null) {
					BPC.addWidgetOfflineState(
						widgetState = new WidgetOfflineState(WidgetId, this.GetType().AssemblyQualifiedName)
					);
					widgetState.setParentBizProcIds(ParentBizProcIds);
					widgetState.BizProcWidgetType = BizProcWidgetType;
				}
				return widgetState;
			}

		}

		#endregion



		//
		// interface IBizObjDisplay
		// 

		#region interface IBizObjDisplay
		public void displayBizObj(IBizObj obj) {
            // Cleared first so a null or non-matching object leaves the control with nothing to
            // render.
            m_tags = null;
            if(obj != null) {
                // Accepts either the tags object itself or a wrapper whose "tags" field holds it;
                // the type check below rejects anything not of kind OpenGraphTags.
                if(obj.containsField("tags"))
                    obj = obj["tags"] as IBizObj;
                if(obj != null && obj.type.isKindOf("OpenGraphTags")) {
                    m_tags = obj;
                }
            }
		}

		public void updateBizObj(IBizObj obj) {
		}
		
		public bool isSelected {
			get { return false; }
		}

		public bool isDisplayingContent {
			get { return m_tags != null; }
		}

		public Privileges EditPrivilege {
			get { return Privileges.Delete | Privileges.Edit; }
			set {}
		}
		#endregion
	
		//
		// interface IBizObjSelecter
		#region interface iBizObjSelector

		public event BizObjSelectedInfo BizObjSelected;

		#endregion

		//
		// interface IWidget
		//
		#region interface IWidget implementation

		public string WidgetId { get { return ClientID; } }
	
		public string ParentBizProcIds {
			get { return m_parentBizProcId; }
			set { m_parentBizProcId = value; }
		}

		public BizProcWidgetType BizProcWidgetType {
			get { return m_type; }
			set { m_type = value; }
		}
		#endregion

	}
}
