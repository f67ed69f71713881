/*
 * Steps a signed-in user through the items of one ZenneMex flow and records the attempt as a
 * "take". The flow is the first source business object, and its factory-built IZenneMexType
 * decides which item comes next. The take id is cached in a field and also in session data under
 * the flow id, so it survives across requests. moveNext creates and saves a new take on the first
 * step, then asks the flow type for the next item id and stores it in the process state as "id"
 * before reloading the current item.
 */
using System;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.BizRule;
using Swaf.Security;
using Categories.Gui;
using Articles.Gui;
using Guid = Swaf.BGuid.Guid;

namespace ZenneMex.Gui
{
	public class ZenneMexTakeBizProc:Articles.Gui.ArticleManagementBizProc
	{
        protected IZenneMexType m_flowType = null;
        protected bool m_creatingCategory = false;
        protected string m_newItemType = null;
        protected Guid m_userTakeId = null;
        protected IBizObj m_userFlowTake = null;
        protected int m_currentItemIndex = -1;
		public ZenneMexTakeBizProc(ActiveBizProc procState) : base(procState)
		{
			m_canChangeDetailsBizRule = false;
		}
        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getZenneMexItemsForTake";
            m_getBizObjDetailsRule = "getZenneMexItemDetailsForUserTake";
        }
		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
		{
			return new object[]{parentId, m_procState.get("id")};
		}
        /// <summary>
        /// Any result other than TakeListResults yields a null list and leaves m_currentItemIndex
        /// unchanged. When it is TakeListResults, the rule's current index is kept for moveNext.
        /// </summary>
        protected override IBizObjList getListFromBizRuleResults(IResults rc)
        {
            IBizObjList list = null;
            ZenneMexTakeBizRules.TakeListResults tlr = rc.CallResults as ZenneMexTakeBizRules.TakeListResults;
            if (tlr != null)
            {
                m_currentItemIndex = tlr.CurrentIndex;
                list = tlr.Items;
            }
            return list;
        }
		protected override object[] getDetailsBizRuleParameters(object bizObjKey)
		{
			return new object[]{bizObjKey, FlowBizObj.get("id")};
		}
        protected string FlowTypeName { get{return FlowBizObj.type.Name;}}
        /// <summary>
        /// Null when there are no source objects, so FlowTypeName, UserTakeId and the details
        /// parameters assume a flow has been supplied.
        /// </summary>
        protected IBizObj FlowBizObj
		{
			get
			{
                IBizObj bizobj = null;
                if (SourceBizObjs != null && SourceBizObjs.numElements != 0)
                    bizobj = SourceBizObjs[0];
                return bizobj;
			}
		}
        protected IZenneMexType FlowType
        {
            get
            {
                if (m_flowType == null)
                    m_flowType = App.factories["ZenneMexTypes"].createFromNickName(FlowTypeName) as IZenneMexType;
                return m_flowType;
            }
        }
        protected IZenneMexItemType getFlowItemType(string typeName)
        {
            return App.factories["ZenneMexItemTypes"].createFromNickName(typeName) as IZenneMexItemType;
        }
		protected Guid UserTakeId
		{
			get
			{
				// The lookup order is field, then session entry keyed by the flow id string, then
				// the rule for an uncompleted take by this user. The rule also fills
				// m_userFlowTake, so UserFlowTake does not query again. If no take exists, the id
				// stays null and each later access repeats the session lookup and the rule call.
				if(m_userTakeId == null)
                {
                    string key = FlowBizObj.get("id").ToString();
                    m_userTakeId = App.sessionData.get(key) as Guid;
                    if (m_userTakeId == null)
                    {
                        IResults rc = App.ruleMgr.execute("getUncompletedZenneMexUserTake", this.CurrentUser.get("id"), FlowBizObj.get("id"));
                        if ((m_userFlowTake = rc.CallResults as IBizObj) != null)
                        {
                            App.sessionData.put(key, m_userTakeId = m_userFlowTake.get("id") as Guid);
                        }
                        //else a take wasn't found so no need to query
                    }
                }
				return m_userTakeId;
			}
			set
			{
				string key = FlowBizObj.get("id").ToString();
                App.sessionData.put(key, m_userTakeId = value);
			}
		}
		protected IBizObj UserFlowTake
		{
			get
			{
				// Loads the take by id only when it is not already held and an id exists. With no
				// take, the result is null.
				if(m_userFlowTake == null && UserTakeId != null)
				{
                    IResults rc = App.ruleMgr.execute("getZenneMexUserTake", UserTakeId);
                    m_userFlowTake = rc.CallResults as IBizObj;
				}
				return m_userFlowTake;
			}
		}
		public override void moveNext()
		{
            // The current item id is read before any take is created, so the step decision is
            // based on the item the user was on.
            Guid id = getCurrentBizObjId() as Guid;
			// The first step of a new attempt builds the take with a new id. Assigning through
			// UserTakeId also stores it in session data, and the take is saved at once with a UTC
			// start time.
			if(UserTakeId == null)
			{
				m_userFlowTake = App.bizObjMgr.create("ZenneMexTake");

				m_userFlowTake.put("id", UserTakeId = new Guid());
				m_userFlowTake.put("flow", FlowBizObj);
				m_userFlowTake.put("user", CurrentUser);
                m_userFlowTake.put("startTime", DateTime.UtcNow);
                IResults rc = App.ruleMgr.execute("updateZenneMexUserTake", m_userFlowTake, false);

            }
            // -1 means the list rule gave no index, so it is worked out from the current item
            // instead.
            if (m_currentItemIndex == -1)
                m_currentItemIndex = getCurrentItemIndex();
			Guid ns = FlowType.getNextStep(UserFlowTake, SourceBizObjs, id, m_currentItemIndex);
			// Writing the next item id into "id" and then fetching the current object moves the
			// view to that item. Dependent child processes are cleared so they reload for it.
			m_procState.put("id", ns);
            getCurrentBizObj();
			clearDependentChildBizProcs();
		}
		public override void movePrev()
		{
		}
        protected override void setupActions()
        {
            base.setupActions();
        }
		public override void updateActionState()
		{
			base.updateActionState();
		}
	}
}
