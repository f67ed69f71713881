/*
 * Drives the UI process for "ServiceUser" objects, gated by the ManageManagedServices privilege.
 * The constructor prepares an in-progress object for adding. setupAddObj can then clear its
 * contactId when company services are shown.
 */
using System.Web;
using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.Security;
using Alronia;

namespace ManagedServices.Gui
{
   public class ManagedServiceContactsBizProc : BaseBusinessProcess
   {
      public ManagedServiceContactsBizProc(ActiveBizProc procState) : base(procState)
      {
         State.InProgressAddBizObj = createNewBizObj();
      }

      protected override void setupRuleNames()
      {
      }

      public void setupAddObj(string showCompanyServices)
      {
         // Only a value that Cmn.IsTrue accepts clears contactId. Any other value leaves the
         // prepared object unchanged.
         if (Cmn.IsTrue(showCompanyServices))
            State.InProgressAddBizObj["contactId"] = null;
      }

      protected override string BizObjTypeName { get { return "ServiceUser"; } }

      public override IBizObj createNewBizObj()
      {
         return base.createNewBizObj();
      }

      public override Privileges CurrentEditPrivilege
      {
         get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageManagedServices"); }
      }
   }
}
