/*
 * Writes one HTML meta element for each business object that a business process hands to this
 * control, taking the object's "name" and "value" fields. On load it registers itself with the
 * page's coordinator as an active widget. That step goes through State, which creates and
 * registers the offline state with the parent business-process ids and widget type "other". The
 * selection, update and refresh members do nothing, return null, or return fixed values.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Swaf;
using Swaf.Gui.AspNet2;
using System.Web.Configuration;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.Gui;
using System.Web.UI.WebControls.WebParts;

namespace Seo.Gui.AspNet
{
	///<summary>This widget provides a Drop-In tags output for ASP.Net</summary>
	public class MetaTagsDisplay : System.Web.UI.UserControl, IBizObjListDisplay, IWidget
    {
        protected string m_parentBizProcIds;
	    protected IBizObjList m_list = null;

        public MetaTagsDisplay() : base() { }
        public MetaTagsDisplay(ActiveWidget widget) {}
        
        protected override void Render(HtmlTextWriter writer)
        {
            // Nothing is written until showBizObjs supplies a list. Both values are
            // attribute-encoded, and a null field becomes an empty attribute because
            // Convert.ToString returns "".
            if (m_list != null)
            {
                foreach (IBizObj metaTag in m_list)
                    writer.WriteLine("<meta name=\"{0}\" content=\"{1}\" />", HttpUtility.HtmlAttributeEncode(Convert.ToString(metaTag.get("name"))), HttpUtility.HtmlAttributeEncode(Convert.ToString(metaTag.get("value"))));
            }
        }

        public void showBizObjs(IBusinessProcess bizProc, IBizObjCursor list, bool inContextOfOwnSelect)
        {
			// Only the cursor's Source list is kept, and Render iterates over that list.
			m_list = list.Source;
        }

        public IBizObj SelectedBizObj
        {
            get{return null;}
            set{ }
        }

        public object SelectedBizObjKeyValue
        {
            get{return null;}
            set{}
        }

        public void getSelectedBizObjs(IBizObjList selected)
        {
        }

        public void setSelectedBizObjs(IBizObjList selected)
        {
        }


        public void updateBizObjs(IBizObjCursor cur)
        {
        }

        public void refresh()
        {

        }



        public Privileges EditPrivilege
        {
            get{return Privileges.Edit;}
            set{}
        }

        public string MaxElements
        {
            get{return "";}
            set{}
        }
        
        public bool DrivenByBizProc
        {
            get { return true; }
            set { }
        }

        public event BizObjSelectedInfo BizObjSelected;
        public event BizObjChanged BizObjUpdated;
        public event BizObjChanged BizObjDeleted;
        public event BizObjChanged BizObjAdded;
        //-----------------------------------------------
        // IWidget Interface
        public string WidgetId
        {
            get { return ClientID; }
        }

        public string ParentBizProcIds
        {
            get { return m_parentBizProcIds; }
            set { m_parentBizProcIds = value; }
        }

        public BizProcWidgetType BizProcWidgetType
        {
            get { return BizProcWidgetType.other; }
            set { }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Reading State here creates the offline state during load, using whatever
            // ParentBizProcIds holds at that point.
            BPC.defineActiveWidget(new ActiveWidget(this, BPC, State));
        }
        protected BizProcCoordinator BPC
        {
            get { return Page is IPage ? ((IPage)Page).BPC : null; }
        }

		protected WidgetOfflineState State
		{
			get
			{
				// Returns null when the page supplies no coordinator.
				WidgetOfflineState s = BPC==null?null:BPC.getWidgetOfflineState(WidgetId);
				if(s==null && BPC!=null)
				{
					BPC.addWidgetOfflineState(s = new WidgetOfflineState(WidgetId,GetType().AssemblyQualifiedName));
					// The parent ids are copied only when the state is created, so later changes
					// to ParentBizProcIds do not reach an existing state.
					s.setParentBizProcIds(m_parentBizProcIds);
					s.BizProcWidgetType = BizProcWidgetType;
				}
				return s;
			}
		}
    }
}
