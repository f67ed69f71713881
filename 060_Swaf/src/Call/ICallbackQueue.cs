namespace Swaf.Call
{
	/// <summary>
	/// Summary description for ICallbackQueue.
	/// </summary>
	public interface ICallbackQueue
	{
		/// <summary>
		/// info is passed as extra arguments when the queued call is made.
		/// </summary>
		void enqueueCall(ICall call);
		void enqueueCall(ICall call, params object [] info);
	}
}
