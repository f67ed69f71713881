/*
 * Two business processes for shipping boxes, each requiring the ManageProducts privilege to edit.
 * The first only lists suggested boxes. The second lists the boxes for one shipping provider. It
 * saves edits by turning each posted row into a typed provider box option before the update rule
 * runs.
 */
using System.Web.Security;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;

namespace eComShipping.Gui
{
    public class eComSuggestedShippingBoxBizProc : BaseBusinessProcess
    {
        public eComSuggestedShippingBoxBizProc(ActiveBizProc procState) : base(procState)
        {
        }

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts");
            }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getSuggestedShippingBoxes";
        }
    }

    public class RateTableDeliveryOptionBoxesBizProc : BaseBusinessProcess
    {
        public RateTableDeliveryOptionBoxesBizProc(ActiveBizProc procState) : base(procState)
        {}

        public override Swaf.Security.Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts");
            }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getProviderShippingBoxes";
            m_updateBizObjRule = "updateProviderShippingBoxOption";
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
        {
            // The parent id is passed to getProviderShippingBoxes together with a fixed true as
            // the second argument.
            return new object[] { parentId, true };
        }

        protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
        {
            // Http Data conversoion, transfer only things that matter, create a new typed bizobj for it.
            IBizObj providerShippingBoxOption = App.bizObjMgr.create("ShippingProviderBoxOption");
            // The provider id comes from the process state "pid", and the box id from the posted
            // row's id. Only priority, maxWeight, useBox and baseCost are copied, so any other
            // field on the posted row never reaches updateProviderShippingBoxOption.
            providerShippingBoxOption.put("providerId", m_procState["pid"]);
            providerShippingBoxOption.put("boxId", bizObj["id"]);
            providerShippingBoxOption.put("priority", bizObj["priority"]);
            providerShippingBoxOption.put("maxWeight", bizObj["maxWeight"]);
            providerShippingBoxOption.put("useBox", bizObj["useBox"]);
            providerShippingBoxOption.put("baseCost", bizObj["baseCost"]);
            
            return new object[] { providerShippingBoxOption };
        }
    }
}
