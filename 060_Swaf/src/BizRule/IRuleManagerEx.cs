namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IRuleManager.
	/// </summary>
	public interface IRuleManagerEx 
	{
		/// <summary>
		/// The rule running on the calling thread.
		/// </summary>
		IRunningRule CurrentThreadRunningRule{get;}
		IRuleInfo getRuleInfo(string name);
	}
}
