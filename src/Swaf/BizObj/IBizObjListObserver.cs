namespace Swaf.BizObj
{
    /// <summary>
    /// Used to observe the BizObj and BizObjList for changes in content
    /// </summary>
    public interface IBizObjListObserver
    {
        /// <summary>
        /// Raised when an object is added to a list.
        /// </summary>
        void bizObjAdded(IBizObjList source, IBizObj obj);
        /// <summary>
        /// Receives the index the object had before it was removed.
        /// </summary>
        void bizObjRemoved(IBizObjList source, int index, IBizObj obj);
    }
}
