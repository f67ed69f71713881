/*
 * A source of business objects that gives lists, cursors or single objects by type and an info
 * string, or by a field list and a search value. It also clears, adds and removes the lists it
 * holds.
 */
namespace Swaf.BizObj
{
    /// <summary>
    /// Defines a grouping for BizObj data types.
    /// </summary>
    public interface IBizObjSource
    {
        IBizObjList getList(string objType, string info);
        IBizObjCursor getCursor(string objType, string info);
        IBizObj getObject(string objType, string info);
        IBizObj getObject(string objType, string fieldList, object searchValue);
        IBizObj getObject(string objType, string fieldList, object searchValue, bool findNearestMatch);

        void Clear();
        void RemoveList(string name);
        void AddList(IBizObjList newList);
    }
}
