/*
 * Lists suggested shipping box items through the getSuggestedShippingBoxItems rule and requires
 * the product-management privilege for editing.
 */
using System;

using Swaf;
using Swaf.Security;
using Swaf.Container;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.BizRule;

namespace eComShipping.Gui
{
    public class eComShippingBoxItemsBizProc: BaseBusinessProcess
    {
        // 1. Create new object
        public eComShippingBoxItemsBizProc(ActiveBizProc procState): base(procState)
        {}

        public override Privileges CurrentEditPrivilege
        {
            get
            {
                return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts");
            }
        }

        protected override void setupRuleNames()
        {
            m_getBizObjListRule = "getSuggestedShippingBoxItems";
        }

        /// <summary>
        /// The list rule runs only when a parent id is supplied; a null parent id skips the rule
        /// call.
        /// </summary>
        protected override Boolean shouldCallGetBizObjListRule(Object parentBizObjId)
        {
            return (parentBizObjId != null);
        }
    }
}
