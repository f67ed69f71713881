/*
 * Provides two sales-order processes. The management class maps list, detail, save and delete to
 * the sales-order rules and builds new orders for the current user and order id. It also turns
 * string keys into Guids for detail lookups, caches the open-status id in session data, and
 * reloads the current order after each save. The derived class serves a single current order: its
 * id comes from CurrentOrderID, no list is fetched, the privilege is fixed at Edit, and each save
 * is followed by setSalesOrderCustomer.
 */
using System;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Gui;
using Swaf.Security;

namespace eCom.Gui
{
    public class eComSalesOrderMngtBizProc : BaseBusinessProcess
    {
        public eComSalesOrderMngtBizProc(ActiveBizProc procState)
            : base(procState)
        { }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getSalesOrders";
            m_getBizObjDetailsRule = "getSalesOrderDetails";
            m_updateBizObjRule = "updateSalesOrder";
            m_deleteBizObjRule = "deleteSalesOrder";
        }

        public override IBizObj createNewBizObj()
        {
            IBizObj newOrder = App.bizObjMgr.create("eComSalesOrder");
            // Reading CurrentOrderID may run the getCurrentSalesOrderId rule.
            newOrder.put("id", CurrentOrderID);
            newOrder.put("customer", CurrentUser);
            // The created date is stored in UTC.
            newOrder.put("createdDate", DateTime.Now.ToUniversalTime());
            return newOrder;
        }

        protected override object[] getDetailsBizRuleParameters(object keyValue)
        {
            // String keys are converted to BGuid, and keys of any other type go to the base
            // unchanged.
            string strId = keyValue as string;
            return (strId != null)
                ? new object[] {new Swaf.BGuid.Guid(strId)} 
                : base.getDetailsBizRuleParameters(keyValue);
        }

        public override void updateActionState()
        {
            base.updateActionState();
        }
        protected bool stillOpen()
        {
            IBizObj order = CurrentBizObj;
            // True only when the order's status id equals the cached open-status id.
            return order.get("status.id").Equals(NewOrderStatusId);
        }
        protected Swaf.BGuid.Guid CurrentOrderID
        {
            get
            {
                // Convert.ToBoolean accepts "true" or "false" strings and throws FormatException
                // on other text.
                bool showLastOrder = false;
                if (m_procState["showLastOrder"] != null)
                    showLastOrder = Convert.ToBoolean(m_procState["showLastOrder"]);

                // The session id is used only when showLastOrder is true and the stored value is a
                // BGuid. Otherwise the rule's result is used, which becomes null if it is not a
                // BGuid.
                return (showLastOrder.Equals(true) && App.sessionData["LastEComOrderId"] is Swaf.BGuid.Guid)
                    ? (App.sessionData["LastEComOrderId"] as Swaf.BGuid.Guid)
                    : App.ruleMgr.execute("getCurrentSalesOrderId").CallResults as Swaf.BGuid.Guid;
            }
        }
        protected Swaf.BGuid.Guid NewOrderStatusId
        {
            get
            {
                // Cache the Open status value.
                if (App.sessionData["eComSysNewOrderStatusId"] == null)
                {
                    // Looks up the open-status article "ecom_sysStatus_Open" at idOnly detail.
                    IResults res = App.ruleMgr.execute(
                        "getArticleDetail",
                        "ecom_sysStatus_Open",
                        false,
                        DetailLevel.idOnly,
                        false,
                        true);
                    if (res.ExceptionInfo != null || res.CallResults == null)
                        displayMessageFromBizRuleException("Error-CannotFindOrderStatus", res.ExceptionInfo,
                            "ecom_sysStatus_Open");
                    // Caching the id under this session key means later reads in the same session
                    // skip the rule.
                    App.sessionData["eComSysNewOrderStatusId"] = ((IBizObj)res.CallResults)["id"];
                }
                return (Swaf.BGuid.Guid)App.sessionData["eComSysNewOrderStatusId"];
            }
        }
        protected override void setupActions()
        {
            base.setupActions();
            // Binds a "DeleteBizObj" action to the inherited deleteBizObj.
            Actions.addAction(new GenericAction("DeleteBizObj", true, new ActionTrigger(deleteBizObj), this));
        }
        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageSalesOrders");
            }
        }

        protected virtual IBizObj calcCriteria(object parentId)
        {
            // Builds one filter criterion on companyId, with criteria code "e", set to
            // CurrentCompanyId.
            IBizObj result = App.bizObjMgr.create("FilterSortOptions");
            IBizObj filterCriteria = ((IBizObjList)result["filterOptions"]).insertNew();
            
            filterCriteria.put("field", "companyId");
            filterCriteria.put("criteria", "e");
            filterCriteria.put("value", CurrentCompanyId);

            return result;

        }

        protected override bool validateBizObj(IBizObj obj)
        {
            // The base validation result is not used, and this method returns true in every case.
            base.validateBizObj(obj, false);
            return true;
        }

        public override void updateBizObj()
        {
            base.updateBizObj();
            // Reloads the current order after the save so the screen shows the stored state.
            getCurrentBizObj();
        }
    }

    /// <summary>
    /// Serves a customer's current order rather than a managed list of orders.
    /// </summary>
    public class eComSalesOrderBizProc : eComSalesOrderMngtBizProc
    {
        public eComSalesOrderBizProc(ActiveBizProc activeBP) : base(activeBP) { }


        protected override void getCurrentBizObj()
        {
            base.getCurrentBizObj();
        }

        protected override bool shouldCallGetBizObjDetailsRule(object[] ruleParams)
        {
            // Only the first parameter must be non-null, and extra parameters are allowed.
            return ruleParams != null && ruleParams.Length > 0 &&
                ruleParams[0] != null;
        }

        protected override object getCurrentBizObjId()
        {
            // The current record is always the order resolved by CurrentOrderID.
            return CurrentOrderID;
        }

        protected override void getBizObjList()
        {
            // Marks the list as retrieved without running getSalesOrders, so no order list is
            // loaded.
            m_retrievedBizObjList = true; 
        }

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                // Provide a CurrentEditPrivilege of Update 
                // because merchant needs this to see whether to show statuses, etc.
                return Privileges.Edit;
            }
        }
        /// <summary>
        /// The base update always runs with callAfterUpdate true, whatever the caller passes. The
        /// customer is then set with setSalesOrderCustomer, and the update's own results are
        /// returned.
        /// </summary>
        public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
        {
            //When updating CurrentBizObj, call afterUpdate logic, as we know
            // getCurrentBizObj will call.
            IResults res = base.updateBizObj(obj, true);
            IResults rs = App.ruleMgr.execute("setSalesOrderCustomer", this.CurrentOrderID);
            return res;
        }
    }
}
