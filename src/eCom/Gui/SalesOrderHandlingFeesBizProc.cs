/*
 * Sets up the GUI business process for a company's sales-order handling fees, with list, update
 * and delete rule names. After the fee list loads, one new blank fee is appended, already holding
 * a fresh id and the active company id. Edit rights come from the ManageProducts privilege.
 */
using System;
using System.Data;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BGuid;
using Swaf.Gui;
using Alronia;
using Swaf.BizRule;

namespace eCom.Gui
{
	public class SalesOrderHandlingFeesBizProc : BaseBusinessProcess
	{
		public SalesOrderHandlingFeesBizProc(ActiveBizProc procState) : base(procState) {}

		#region Setup Register rule names
		protected override void setupRuleNames()
		{
			m_getBizObjListRule = "getOrderHandlingFees";
			m_updateBizObjRule  = "updateOrderHandlingFee";
			m_deleteBizObjRule  = "deleteOrderHandlingFee";
		}
		#endregion

		/// <summary>
		/// The edit privilege is looked up on the current principal each time the property is read.
		/// </summary>
		public override Privileges CurrentEditPrivilege { get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); } }

		protected override string BizObjTypeName
		{
			get { return "eComSalesOrderHandlingFee"; }
		}

		#region Overloaded creating new bizobj
		public override IBizObj createNewBizObj()
		{
			IBizObj orderHandlingFee = base.createNewBizObj();
			// The id and company are set when the object is created, so the appended row can be
			// saved through the update rule without further setup.
			orderHandlingFee.put("id", new Swaf.BGuid.Guid());
			orderHandlingFee.put("companyId", ActiveCompanyId);
			return orderHandlingFee;
		}
		#endregion

		protected override void getBizObjList()
		{
			base.getBizObjList();
			// Nothing is appended when the base load left no list.
			if (m_bizobjs != null)
				m_bizobjs.Add(createNewBizObj());
		}

		#region Rule parameters
		protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
		{
			// The list rule is called with no arguments, so parentId and filterSort are ignored.
			return new object[0];
		}
		#endregion

	}
}
