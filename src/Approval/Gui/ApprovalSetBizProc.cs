/*
 * A business process whose edit privilege covers read, add and edit but not delete, and which sets
 * up no rule names of its own.
 */
using System.Xml.XPath;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO.Compression;
using Swaf;
using Swaf.BGuid;
using Swaf.Gui;
using Swaf.Container;
using Swaf.BizObj;
using System.Web;
using Swaf.BizRule;

namespace Approval.Gui
{
   public class ApprovalSetBizProc : BaseBusinessProcess
   {
      public ApprovalSetBizProc(ActiveBizProc procState)
         : base(procState)
      {

      }

      public override Swaf.Security.Privileges CurrentEditPrivilege
      {
         get
         {
            return Swaf.Security.Privileges.ReadOnly | Swaf.Security.Privileges.Add
               | Swaf.Security.Privileges.Edit;
         }
      }

      /// <summary>
      /// Left empty, so no rule-name fields are assigned in this class.
      /// </summary>
      protected override void setupRuleNames()
      {
      }
   }
}
