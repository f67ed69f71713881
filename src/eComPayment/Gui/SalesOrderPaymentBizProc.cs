/*
 * Lists sales order payments through the getSalesOrderPayments rule; only the list rule is set,
 * and the edit privilege is fixed at Edit.
 */
using System.Web;
using Swaf;
using Swaf.Container;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;

namespace eComPayment.Gui
{
  public class SalesOrderPaymentBizProc : BaseBusinessProcess
  {
    public SalesOrderPaymentBizProc(ActiveBizProc procState) : base(procState)
    {
    }

    protected override void setupRuleNames()
    {
      m_getBizObjListRule = "getSalesOrderPayments";
    }

    public override Privileges CurrentEditPrivilege
    {
      get { return Privileges.Edit; }
    }
  }
}
