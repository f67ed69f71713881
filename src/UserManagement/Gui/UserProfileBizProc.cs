/*
 * Drives viewing and editing of the current user's profile through the "getUser" and
 * "updateUserInfo" rules. An authenticated user loads by their own id, and anyone else gets the id
 * of a freshly created User object. A save runs only after validation passes and both passwords
 * match. It copies "id" into "contact.id" and, on success, marks "stepCompleted" on the process's
 * "info" object.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Guid = Swaf.BGuid.Guid;



namespace UserManagement.Gui
{
	public class UserProfileBizProc : BaseBusinessProcess
	{
		protected IBizObj m_user = null; 

		public UserProfileBizProc(ActiveBizProc procState)
			:
			base(procState)
		{
		}

		protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
		{
			if(bizObj != null)
			{
				// Done before the base call, so the parameters built from bizObj already carry the
				// user's id as contact.id.
				bizObj.put("contact.id", bizObj.get("id"));
			}
			return base.getUpdateBizRuleParameters(bizObj);
		}

		protected override object getCurrentBizObjId()
		{
			// Only a boxed true counts as authenticated; null or any other value falls back to the
			// new Guid from createNewBizObj.
			return (true.Equals(CurrentUser.get("authenticated")) ? CurrentUser.get("id") as Guid : createNewBizObj().get("id") as Guid);
		}

		protected override object[] getDetailsBizRuleParameters(object keyValue)
		{
			if(keyValue == null)
				keyValue = true.Equals(CurrentUser.get("authenticated")) 
					? CurrentUser.get("id") as Guid : createNewBizObj().get("id") as Guid;
			return new object[1] {keyValue};
		}

		public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
		{
			// r stays null unless the save runs, so a failed validation or password check returns
			// null and the errors go only to the Messenger.
			bool doUpdate = false; 
			IResults r = null; 
			List<ValidationError> vRes = obj.validate();
			if(vRes == null || vRes.Count == 0)
			{
				// Two null passwords compare equal, so leaving both fields empty passes this
				// check.
				if(String.Compare((string)obj.get("password"), 
					(string)obj.get("password2")) == 0)
				{
					doUpdate = true; 
				}
				else
				{
					m_procState.BPC.Messenger.add("Error-InvalidParameter", 
						new ValidationError("User", "password", "Your password and confirmation password do not match.", ""));
				}
			}
			else
			{
				foreach(ValidationError err in vRes)
					m_procState.BPC.Messenger.add("Error-InvalidParameter", err);
			}

			if(doUpdate)
			{
				r = base.updateBizObj(obj, true); 
				// The "info" object is shared process state; it is flagged only when the base
				// update reports no exception.
				if(r.ExceptionInfo == null)
				{
					IBizObj aBizObj = m_procState["info"] as IBizObj; 
					if(aBizObj != null)
						aBizObj.put("stepCompleted", true);
				}
			}

			return r; 
		}

		public override IBizObj createNewBizObj()
		{
			IBizObj user = base.App.bizObjMgr.create("User"); 
			user.put("id", new Guid()); 
			user.put("companyId", base.ActiveCompanyId); 
			
			return user; 
		}

		protected override void setupRuleNames()
		{
			m_getBizObjDetailsRule = "getUser"; 
			m_updateBizObjRule = "updateUserInfo";
		}

		public override Privileges CurrentEditPrivilege 
		{ 
			get 
			{ 
				// Anonymous users get Privileges.None, so the profile stays uneditable until
				// sign-in.
				return true.Equals(CurrentUser.get("authenticated")) 
					? Privileges.ReadOnly | Privileges.Edit : Privileges.None; 
			} 
		}
	}
}
