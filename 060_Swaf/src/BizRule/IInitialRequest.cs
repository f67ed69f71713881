namespace Swaf.BizRule
{
	/// <summary>
	/// Summary description for IInitialRequest.
	/// </summary>
	public interface IInitialRequest
	{
		/// <summary>
		/// Ties rules spawned from one initial request to a shared id and worker limits.
		/// </summary>
		ulong Id {get;}
		/// <summary>
		/// Bounds how many workers may run rules for this request at once.
		/// </summary>
		int MaxWorkers {get; set;}
		int MinWorkers {get; set;}
		uint ActiveRuleCount {get;}
		IApplication App {get;}
		uint EnqueuedRuleCount {get;}
	}
}
