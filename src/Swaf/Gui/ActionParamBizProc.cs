/*
 * Publishes a selected parameter to session data under the fixed key SessionId. selectBizObj
 * stores the key as "pid" in process state, then updateBizObj copies it to the session, or copies
 * the in-progress add object after the base update instead.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.Resource;
using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.Gui
{
	public class ActionParamBizProc : BaseBusinessProcess
	{

		public static string SessionId
		{
			get {return "AjaxPopupActionState"; }
		}

		//
		// Ctors...
		// 
		public ActionParamBizProc(ActiveBizProc procState) : base(procState)
		{
			// The in-progress object is created only when a type is named and none exists yet, so
			// it survives repeated constructions.
			string bizObjType = State.State.get("bizObjType") as string;
			if (Cmn.IsEmpty(bizObjType) == false && State.InProgressAddBizObj == null)
				State.InProgressAddBizObj = App.bizObjMgr.create(bizObjType);
		}

		public override void updateBizObj()
		{
			object pid = m_procState.get("pid");
			if (State.InProgressAddBizObj != null)
			{
				pid = State.InProgressAddBizObj;
				base.updateBizObj();
			}
			App.sessionData[SessionId] = pid;
		}
		
		protected override void setupRuleNames()
		{
		}
		
		public override Swaf.BizObj.IBizObj selectBizObj(object keyValue, object source)
		{
			m_procState.put("pid", keyValue);
			return null;
		}

		public override Privileges CurrentEditPrivilege
		{
			get {return Swaf.Security.Privileges.Delete;}
		}
	}
}
