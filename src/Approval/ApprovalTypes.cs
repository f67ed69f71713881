using Swaf.BizObj;
using Swaf.BizRule;

namespace Approval
{
	/// <summary>
	/// A company's "approvalState" value.
	/// </summary>
	public enum CompanyApprovalState
	{
		NotSet,
		Enable,
		Disable
	}

	/// <summary>
	/// What executeApprovalAction does with a pending approval.
	/// </summary>
	public enum ApprovalActionState
	{
		Approve,
		Denied,
		Rollback
	}

	/// <summary>
	/// A rule decorator that routes a rule's changes through approval.
	/// </summary>
	public interface IApprovalDecorator : IRuleDecorator
	{
	}

	/// <summary>
	/// Held in app data as "sysObjs-Approval": the approval info of each business object type
	/// that needs approval (id = type name, or a set with master and subs).
	/// </summary>
	public interface IApprovalManager
	{
		IBizObjList ApprovalInfos { get; }
	}
}
