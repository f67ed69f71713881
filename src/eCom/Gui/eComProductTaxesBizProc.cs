/*
 * Sets up a business process where rules supply the master list of tax definitions and the
 * product's taxes, a rule saves checked changes, and editing needs the ManageProducts privilege.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Security;

namespace eCom.Gui
{
	public class eComProductTaxesBizProc : BaseBusinessProcess
	{
    public eComProductTaxesBizProc(ActiveBizProc procState) : base(procState)
    {
      m_masterDataOption = MasterDataOption.listFromRule;
    }

    protected override void setupRuleNames()
    {
      m_getMasterBizObjListRule = "getTaxDefinitions";
      m_getBizObjListRule = "getProductTaxes";
      m_bizObjListCheckedChangedRule = "setProductTaxes";
    }

    public override Privileges CurrentEditPrivilege
    {
      get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); }
    }

    protected override object[] getMasterBizObjListBizRuleParams(object mlpid)
    {
      // Ignores mlpid; the master rule gets one null argument.
      return new object[1];
    }
	}
}
