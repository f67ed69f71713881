/*
 * Drives the approve, deny and roll-back actions for the current approval business object.
 * setupActions registers the three actions. Each is bound to a method that runs the
 * executeApprovalAction rule on CurrentBizObj, passing a different ApprovalActionState.
 * updateActionState then enables or disables the actions based on whether the current user is an
 * approver, whether that user has already voted, and the object's state field. Rule failures from
 * any of these calls go through OnBizProcException to displayMessageFromBizRuleException.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Security;


namespace Approval.Gui
	{
	public class ApprovalActionBizProc : BaseBusinessProcess
		{
		public ApprovalActionBizProc(ActiveBizProc procState) : base(procState) {}
		/// <summary>
		/// Approve needs an approver who has not voted while state is "0". Denied needs an approver
		/// for whom canDeny holds. RollBack needs only approver membership. hasApprovalPriv runs
		/// the getApprovers rule, so it is evaluated once and reused. Because &amp;&amp;
		/// short-circuits, HasVoted and canDeny run their own rules only when that result is true.
		/// </summary>
		override public void updateActionState()
			{
			IBizObj the_biz_obj = CurrentBizObj ;
			bool has_approval_priv = hasApprovalPriv();

			((GenericAction)Actions["GenerateFromYouTube"]).Availability = CanEdit ? ActionAvailability.enabled : ActionAvailability.disabled ;
			((GenericAction)Actions["Approve"]).Availability = has_approval_priv && !HasVoted && ("0".Equals(the_biz_obj.get("state").ToString())) ? ActionAvailability.enabled : ActionAvailability.disabled;
			((GenericAction)Actions["Denied"]).Availability = (has_approval_priv && canDeny()) ? ActionAvailability.enabled : ActionAvailability.disabled;
			((GenericAction)Actions["RollBack"]).Availability = has_approval_priv ? ActionAvailability.enabled : ActionAvailability.disabled;
			}

		/// <summary>
		/// Ignores keyValue and hands CurrentBizObj to the base parameter builder, so the
		/// getApprovalDetails rule is fed the current object itself.
		/// </summary>
		protected override object[] getDetailsBizRuleParameters(object keyValue)
			{
			return base.getDetailsBizRuleParameters(CurrentBizObj);
			}

		private void OnBizProcException(object sender, string eventTitle, object data)
			{
			displayMessageFromBizRuleException(eventTitle, (Exception)data);
			}

		/// <summary>
		/// The three execute methods differ only in the ApprovalActionState they pass. When the
		/// rule reports an exception, the message is shown and nothing further is done.
		/// </summary>
		protected void executeApprove()
			{
			IResults r = App.ruleMgr.execute("executeApprovalAction", CurrentBizObj, ApprovalActionState.Approve);
			if (r.ExceptionInfo != null)
				{
				OnBizProcException(this, "executeApprove", r.ExceptionInfo);
				return;
				}
			}

		protected void executeDenied()
			{
			IResults r = App.ruleMgr.execute("executeApprovalAction", CurrentBizObj, ApprovalActionState.Denied);
			if (r.ExceptionInfo != null)
				{
				OnBizProcException(this, "executeApprove", r.ExceptionInfo);
				return;
				}
			}

		protected void executeRollBack()
			{
			IResults r = App.ruleMgr.execute("executeApprovalAction", CurrentBizObj, ApprovalActionState.Rollback);
			if (r.ExceptionInfo != null)
				{
				OnBizProcException(this, "executeApprove", r.ExceptionInfo);
				return;
				}
			}

		/// <summary>
		/// The approval actions are added after the base actions, and their real availability is
		/// assigned later in updateActionState.
		/// </summary>
		override protected void setupActions()
			{
			base.setupActions();
			Actions.addAction(new GenericAction("Approve", false, new ActionTrigger(executeApprove), this));
			Actions.addAction(new GenericAction("Denied", false, new ActionTrigger(executeDenied), this));
			Actions.addAction(new GenericAction("RollBack", false, new ActionTrigger(executeRollBack), this));
			}

		/// <summary>
		/// Returns false when there is no current object or it has no state field, and true when
		/// state is "0". Otherwise it asks getNextApprover about the object's approvalSet and
		/// allows denial only when that rule returns a non-null result. A reported exception is
		/// shown, but the answer still follows CallResults.
		/// </summary>
		protected bool canDeny()
			{
			IBizObj the_biz_obj = CurrentBizObj;

			if(the_biz_obj != null && the_biz_obj.containsField("state"))
				{
				if ("0".Equals(the_biz_obj.get("state").ToString()))
					return true;
				IResults r = App.ruleMgr.execute("getNextApprover", the_biz_obj.get("approvalSet") as IBizObj);
				if (r.ExceptionInfo != null)
					OnBizProcException(this, "updateActionState call to canDeny.", r.ExceptionInfo);
				return r.CallResults == null ? false : true;
				}
			return false;
			}

		protected bool canRollBack()
			{
			return true;
			}

		/// <summary>
		/// Gets the approver list for the object's approvalSet and searches it by id for the
		/// current user's id. The result is true only when a match is found, and false when there
		/// is no current object or the rule reports an exception.
		/// </summary>
		protected bool hasApprovalPriv()
			{
			IBizObj	approval = CurrentBizObj;

			if(approval != null)
				{
				IResults r = App.ruleMgr.execute("getApprovers", approval.get("approvalSet") as IBizObj);
				if(r.ExceptionInfo!=null)
					{
					OnBizProcException(this, "error executing getApprovers bizRule from hasApprovalPriv()",  r.ExceptionInfo);
					return false;
					}
				IBizObjList the_result_list = r.CallResults as IBizObjList;
				IBizObj result_user = the_result_list.search("id", CurrentUser.get("id") as Swaf.BGuid.Guid);
				return result_user == null ? false : true;
				}
			return false;
			}

		/// <summary>
		/// Asks the hasVoted rule about the approval's id. On a rule exception it answers true,
		/// which keeps Approve disabled.
		/// </summary>
		protected bool HasVoted
			{
			get
				{
				IBizObj		approval = CurrentBizObj;
				IResults	r = App.ruleMgr.execute("hasVoted", approval.get("id"));
				if (r.ExceptionInfo != null)
					{
					OnBizProcException(this, "error executing hasVoted.", r.ExceptionInfo);
					return true;
					}
				return (bool)r.CallResults;
				}
			}

		/// <summary>
		/// A fixed mask of Add, Edit and Delete, the same for every user.
		/// </summary>
		public override Privileges CurrentEditPrivilege
			{
			get { return (Privileges.Add | Privileges.Edit | Privileges.Delete); }
			}
		protected override void setupRuleNames()
			{
			m_getBizObjDetailsRule = "getApprovalDetails";
			}
		}
	}
