namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for ICompositeMonitor.
	/// </summary>
	public interface ICompositeMonitor : IRuleMonitor
	{
		/// <summary>
		/// Fans each rule event out to every added monitor.
		/// </summary>
		void addMonitor( IRuleMonitor monitor );
		void removeMonitor( IRuleMonitor monitor );
	}
}
