using System;
using System.Diagnostics;
using System.Xml.Serialization;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Messaging;
using Swaf.Gui;
using Alronia;
using Articles;
using Articles.Gui;
using ICSharpCode.SharpZipLib.Zip;

namespace eCom.Gui
{
	/// <summary>
	/// Wizard for signing up a new yellow page entry.  On success it adds the entry's product to the current sales order.
	/// </summary>
	public class CreateNewYellowPageEntryWizardBizProc : ArticleManagementBizProc
	{
		/// <summary>
		/// See base class <see cref="BaseBusinessProcess.BaseBusinessProcess(ActiveBizProc)" />
		/// </summary>
		/// <param name="procState"></param>
		public CreateNewYellowPageEntryWizardBizProc(ActiveBizProc procState) : base(procState)
		{
			if(State.InProgressAddBizObj == null)
				State.InProgressAddBizObj = createNewBizObj();
		}

		#region Overrides
		/// <summary>
		/// See base class <see cref="BaseBusinessProcess.setupRuleNames()"/>
		/// </summary>
		protected override void setupRuleNames()
		{
			m_updateBizObjRule = "processNewYellowPageEntrySignUp";
		}

		/// <summary>
		/// The wizard only allows adding.
		/// </summary>
		public override Privileges CurrentEditPrivilege
		{
			get { return Privileges.Edit; }
		}

		/// <summary>
		/// Passes the new entry together with the user info held in the process state.
		/// </summary>
		/// <returns></returns>
		protected override object[] getUpdateBizRuleParameters(IBizObj newArticle)
		{
			IBizObj userInfo = m_procState["info"] as IBizObj;
			Debug.Assert(userInfo != null);

			return new object[] { newArticle, userInfo };
		}
		/// <summary>
		/// <see cref="IBusinessProcess.updateBizObj"/>
		/// </summary>
		/// <param name="obj">The article to update.</param>
		/// <returns><see cref="IBusinessProcess.updateBizObj"/></returns>
		public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
		{
			IResults res = null;
			IBizObj userInfo = m_procState["info"] as IBizObj;
			Debug.Assert(userInfo != null);

			if(!(bool)userInfo["stepCompleted"])
			{
				//store productKey to be used create SalesOrderHeader for yellowpages payment
				obj["productKey"] = userInfo["product.partId"];
				//Store/Update yellowpage user
				res = base.updateBizObj(obj);

				//create salesOrder for yellowpages newsignup payment
				SignUpResult signUpResult = res.CallResults as SignUpResult;
				if(userInfo.isNew && res.ExceptionInfo == null && signUpResult != null 
					&& signUpResult.EComSignUpResultInfo == eComSignUpResult.Success)
				{
					//create an eCom sale order line item and pass it 
					//to updateSalesOrderItem biz rules to handle the rest
					IBizObj orderItem = App.bizObjMgr.create("eComSalesOrderItem");
					if(m_procState["pid"] == null && App.sessionData["CurrentOrderId"] != null)
						orderItem["orderId"] = App.sessionData["CurrentOrderId"] as Swaf.BGuid.Guid;
					else
						orderItem["orderId"] = m_procState["pid"];
					
					orderItem["quantity"] = 1;
					orderItem["idx"] = -1;
					orderItem["product"] = userInfo["product"];
					res = App.ruleMgr.execute("updateSalesOrderItem", orderItem);

					if(res != null && res.ExceptionInfo == null)
						userInfo["stepCompleted"] = true;
				}
				else if(signUpResult != null && signUpResult.EComSignUpResultInfo != eComSignUpResult.Success)
				{
					//display the appropriate message code.
					if(signUpResult.EComSignUpResultInfo == eComSignUpResult.InvalidNewUserAccount)
						displayMessage("Error-UserIdAlreadyTaken");
					else
						displayMessage("Error-UserSignupGeneralFailure");
				}
			}

			return res;
		}

		/// <summary>
		/// Run-time validation for when the user clicks to move on.
		/// </summary>
		/// <param name="fields"></param>
		/// <param name="obj"></param>
		/// <returns></returns>
		protected bool requiredFieldMissing(string[] fields, IBizObj obj)
		{
			for(int i=0; i<fields.Length; i++)
				if(Cmn.IsEmpty(obj[fields[i]]))
				{
					m_procState.BPC.Messenger.add("Error-RequiredFieldMissing", null);
					return true;
				}

			return false;
		}
		/// <summary>
		/// Run-time check that two entered values match, such as a password and its confirmation.
		/// </summary>
		/// <param name="value1"></param>
		/// <param name="value2"></param>
		/// <returns></returns>
		protected bool fieldValueIsMatch(object value1, object value2)
		{
			if(string.Compare(value1.ToString(), value2.ToString()) != 0)
			{
				m_procState.BPC.Messenger.add("Error-PasswordMisMatch", null);
				return false;
			}
			return true;
		}

		#endregion
	}
}
