/*
 * Event signatures for a changed or selected business object, a selection carrying an info string,
 * and a changed list.
 */
using Swaf.BizObj;

namespace Swaf.Gui
{
	public delegate void BizObjChanged(object source, IBizObj changedBizObj);
	public delegate void BizObjSelected(object source, IBizObj selectedBizObj);
	public delegate void BizObjSelectedInfo(object source, IBizObj selectedBizObj, string info);
	public delegate void BizObjListChanged(object source, IBizObjList changedList);
}
