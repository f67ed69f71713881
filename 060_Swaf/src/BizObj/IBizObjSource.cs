/*
 * A store of named lists, from which lists, cursors or single objects are fetched by type plus an
 * info string, or by field list and search value.
 */
namespace Swaf.BizObj
{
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
