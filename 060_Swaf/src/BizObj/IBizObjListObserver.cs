namespace Swaf.BizObj
{
	/// <summary>
	/// Summary description for IBizObjListObserver.
	/// </summary>
	public interface IBizObjListObserver
	{
		/// <summary>
		/// Notified after an object is added to or removed from a watched list; index is the slot
		/// it was removed from.
		/// </summary>
		void bizObjAdded(IBizObjList source, IBizObj obj);
		void bizObjRemoved(IBizObjList source, int index, IBizObj obj);
	}
}
