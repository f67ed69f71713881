namespace Swaf.BizRule
{
	/// <summary>
	/// Callback function type for asynchronous tasks.
	/// </summary>
	public delegate void AsyncRuleCallComplete(AsyncRuleCall source);
}
