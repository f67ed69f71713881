/*
 * Drives the UI process for a provider's shipping box options, gated by the ManageProducts
 * privilege. It names the list and update rules the base process runs. After the base works out
 * action state, it forces the update action on.
 */
using System.Web;
using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.Security;
using Alronia;

namespace eComShipping.Gui
{
   public class eComProviderShippingBoxBizProc : BaseBusinessProcess
   {
      public eComProviderShippingBoxBizProc(ActiveBizProc procState) : base(procState)
      {
      }

      public override Privileges CurrentEditPrivilege
      {
         get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); }
      }

      protected override void setupRuleNames()
      {
         m_getBizObjListRule = "getProvidersShippingBoxOption";
         m_updateBizObjRule = "updateProviderShippingBoxOption";
      }

      public override void updateActionState()
      {
         // The base state is computed first and then overridden, so UpdateBizObj stays enabled
         // whatever the base decided.
         base.updateActionState();
         ((GenericAction)Actions["UpdateBizObj"]).Availability = ActionAvailability.enabled;
      }

      protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
      {
         return base.getUpdateBizRuleParameters(bizObj);
      }
   }
}
