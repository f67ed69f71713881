using System;
using Swaf;
using Swaf.Gui;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.Container;

namespace eComShipping.Gui {
    /// <summary>
    /// Editing process for shipping rate-table delivery options; the base class drives list,
    /// detail, update and delete through the rule names set below.
    /// </summary>
    public class RateTableDeliveryOptionsBizProc: BaseBusinessProcess {
        
        /// <summary>
        /// Constructor used to launch and initialize a business process.
        /// All standard business process types inherite from this type of
        /// constructor.
        /// </summary>
        /// <param name="procState">Information the framework several about 
        /// the business process.  </param>
        public RateTableDeliveryOptionsBizProc(ActiveBizProc procState)
            : base(procState) {
        }
        
        /// <summary>
        /// The privilege that is required to edit the current department bizobj.
        /// </summary>
        public override Privileges CurrentEditPrivilege {
            get {
                // Editing delivery options requires the product-management privilege, not a
                // dedicated one.
                return base.CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts");
            }
        }
        
        protected override void setupRuleNames() {
            // Load up the rule names we're going to use later
            m_getBizObjListRule = "getRateTableDeliveryOptions";
            m_getBizObjDetailsRule = "getRateTableDeliveryOption";
            m_updateBizObjRule = "updateRateTableDeliveryOption";
            m_deleteBizObjRule = "deleteRateTableDeliveryOption";
        }
        
        protected override string BizObjTypeName {
            get {
                // here we'll return eComRateTableDeliveryOption so that the framework
                // will know which BizObj we're dealing with in the BaseBusinessProcess
                // base class.  For example, the createNewBizObj method below uses this
                // value to do the create.     
                return "eComRateTableDeliveryOption";
            }
        }
        
        /// <summary>
        /// Creates a new unsaved eComRateTableDeliveryOption with some default values
        /// and returns it.
        /// </summary>
        public override IBizObj createNewBizObj() {
            IBizObj bizObj = base.createNewBizObj();
            // Setup some base values.  This is not absolutely neccesary but it
            // does give the gui some starting values that it can use.
            bizObj.put("id", new Swaf.BGuid.Guid()); // This is a key field.
            // New options belong to the company active in the current session.
            bizObj.put("companyId", ActiveCompanyId);
            return bizObj;
        }
        
        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
            // In this business process we don't pass in any parameters when getting the
            // list of eComRateTableDeliveryOptions to the data layer.  We simply get them all.
            // The base class code uses this code to get the rule parameters needed.
            return s_empty;
        }
        /// <summary>
        /// One shared empty array is enough because the list rule takes no arguments.
        /// </summary>
        static object[] s_empty = new object[0];
    }
}
