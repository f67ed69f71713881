/*
 * Drives the management screen for ZenneMex flows of one type, reusing the article-management
 * list, details, update and delete flow with its own rule names. The type name comes from the
 * "typeName" process setting, with "Survey" as the default. It sets the privilege name, the list
 * parameters and the factory-built IZenneMexType, which is cached in m_flowType. The
 * m_creatingCategory flag is set by the two add actions and read later when the new object's type
 * and sub-meta-type are chosen. Extra actions open a type-specific editor or take-review view for
 * the selected flow.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.BizRule;
using Swaf.Security;
using Categories.Gui;
using Articles.Gui;

namespace ZenneMex.Gui
{
	public class ZenneMexManagementBizProc:Articles.Gui.ArticleManagementBizProc
	{
        protected IZenneMexType m_flowType = null;
        protected bool m_creatingCategory = false;
        protected static string s_defaultFlowTypeName = "Survey";
        public ZenneMexManagementBizProc(ActiveBizProc procState) : base(procState)
		{
			m_checkForValidPid = false;
			m_canChangeDetailsBizRule = false;
		}
        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getZenneMexs";
            m_getBizObjDetailsRule = "getZenneMex";
            m_updateBizObjRule = "updateZenneMex";
            m_deleteBizObjRule = "deleteZenneMex";
        }
		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
		{
			// The second parameter is true only for users who cannot edit. The flow type name
			// comes first, so the list rule returns flows of that one type.
			bool expand = !CanEdit;
			return new object[]{FlowTypeName, expand};
		}
		protected override object[] getDetailsBizRuleParameters(object bizObjKey)
		{
			bool expand = !CanEdit;
			return new object[]{bizObjKey, expand};
		}
		protected override object[] getDeleteRuleParameters(object bizObjKey)
		{
			// The delete rule gets the concrete type name of the selected object as well as its
			// key, so it can tell a category from a flow title.
			return new object[]{bizObjKey, CurrentBizObj.type.Name};
		}
		public override Privileges CurrentEditPrivilege
		{
			get
			{
                // With typeName "Quiz" the privilege checked is "AppFunctions.ManageQuiz"; with no
                // typeName it is "AppFunctions.ManageSurvey".
                return CurrentPrincipal.getPrivilege("AppFunctions.Manage" + FlowTypeName);
			}
        }
		protected string FlowTypeName
		{
            get
            {
                // A missing typeName, or one that is not a string, falls back to the default.
                string flow = m_procState.get("typeName") as string;
                if (flow == null)
                    flow = s_defaultFlowTypeName;
                return flow;
            }
		}
		protected override string BizObjTypeName
		{
			get
			{
                // A new category uses the base article type. Everything else uses the options
                // business-object type of the current flow type.
                return m_creatingCategory ? base.BizObjTypeName : FlowType.OptionsBizObjType;
			}
		}
        protected IZenneMexType FlowType
        {
            get
            {
                // The type is built once per instance from FlowTypeName. A later change to
                // "typeName" in the process state does not replace the cached object.
                if (m_flowType == null)
                    m_flowType = App.factories["ZenneMexTypes"].createFromNickName(FlowTypeName) as IZenneMexType;
                return m_flowType;
            }
        }
		public void addNewCategory()
		{
            // The flag stays set after the call, so BizObjTypeName and createNewBizObj both see
            // the category choice until addNewTitle clears it.
            m_creatingCategory = true;
			base.addNewBizObj();
		}
		public void addNewTitle()
		{	
            m_creatingCategory = false;
            base.addNewBizObj();
		}
        public void editCurrentFlowItems()
        {
            // A view set on the flow type takes precedence over the "editorView" setting. When
            // both are empty, nothing happens. The view name is resolved against the selected
            // object's fields before navigation.
            string editView = FlowType.SpecializedEditorView;
            if (Cmn.IsEmpty(editView))
                editView = (string)m_procState.get("editorView");
             if(!Cmn.IsEmpty(editView))
                 m_procState.BPC.HostView.gotoView(
                        App.resMgr.resolve(editView, new NameAddressSupportDictionaryWrapper(CurrentBizObj)));
        }
        public void manageUserFlowTakes()
        {
            string takeReviewView = FlowType.SpecializedTakeReviewView;
            if (Cmn.IsEmpty(takeReviewView))
                takeReviewView = (string)m_procState.get("takeReviewView");
            if (!Cmn.IsEmpty(takeReviewView))
                m_procState.BPC.HostView.gotoView(
                       App.resMgr.resolve(takeReviewView, new NameAddressSupportDictionaryWrapper(CurrentBizObj)));
        }
        public override IBizObj createNewBizObj()
        {
            IBizObj bizobj = base.createNewBizObj();
            // The leading dash is part of the stored sub-meta-type. treeName ties the new item to
            // the flow type's options type whether it is a category or a title.
            string metatype = m_creatingCategory ? "-Category" : "-ZenneMexTitle";
			bizobj.put("subMetaType", metatype);
            bizobj.put("treeName", FlowType.OptionsBizObjType);
            return bizobj;
        }
		protected override void setupActions()
		{
			base.setupActions();
			base.Actions.addAction(new Swaf.Gui.GenericAction("AddNewCategory", false, new Swaf.Gui.ActionTrigger(this.addNewCategory), this));
			base.Actions.addAction(new Swaf.Gui.GenericAction("AddNewTitle", false, new Swaf.Gui.ActionTrigger(this.addNewTitle), this));
			base.Actions.addAction(new Swaf.Gui.GenericAction("EditFlowItems", false, new Swaf.Gui.ActionTrigger(this.editCurrentFlowItems), this));
			base.Actions.addAction(new Swaf.Gui.GenericAction("ReviewFlowTakes", false, new Swaf.Gui.ActionTrigger(this.manageUserFlowTakes), this));
		}
		public override void updateActionState()
		{
			// Runs first so that the AddBizObj availability it sets can be copied to both add
			// actions.
			base.updateActionState();
			((Swaf.Gui.GenericAction)this.Actions["AddNewCategory"]).Availability
                = ((Swaf.Gui.GenericAction)this.Actions["AddBizObj"]).Availability;
			((Swaf.Gui.GenericAction)this.Actions["AddNewTitle"]).Availability
                = ((Swaf.Gui.GenericAction)this.Actions["AddBizObj"]).Availability;
			((Swaf.Gui.GenericAction)this.Actions["EditFlowItems"]).Availability = Swaf.Gui.ActionAvailability.disabled;
			// Editing items and reviewing takes are enabled only when a ZenneMex object is
			// selected. A selected category or no selection leaves them disabled.
			if(CurrentBizObj != null && CurrentBizObj.isKindOf("ZenneMex"))
				((Swaf.Gui.GenericAction)this.Actions["EditFlowItems"]).Availability = Swaf.Gui.ActionAvailability.enabled;
			((Swaf.Gui.GenericAction)this.Actions["ReviewFlowTakes"]).Availability = Swaf.Gui.ActionAvailability.disabled;
			if(CurrentBizObj != null && CurrentBizObj.isKindOf("ZenneMex"))
				((Swaf.Gui.GenericAction)this.Actions["ReviewFlowTakes"]).Availability = Swaf.Gui.ActionAvailability.enabled;
		}
	}
}
