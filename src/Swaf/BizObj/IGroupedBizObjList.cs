namespace Swaf.BizObj
{
    /// <summary>
    /// Grouped BizObj - is a table like structure grouping and acts as a key for the entries BizObj type.
    /// </summary>
    public interface IGroupedBizObjList
    {
        /// <summary>
        /// A list holding the groups.
        /// </summary>
        IBizObjList ListGroups { get; }
        /// <summary>
        /// Writes the grouped changes back to the store.
        /// </summary>
        void updateStore();
    }
}
