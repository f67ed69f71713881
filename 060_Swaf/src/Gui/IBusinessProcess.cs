/*
 * A business process holds a source list of business objects and a current one. It offers fetch,
 * select, create, update, delete, filter, sort, paging and display calls over them.
 */
using Swaf.BizObj;

namespace Swaf.Gui
{
	public interface IBusinessProcess
	{
		string Id { get;}
		IBizObj CurrentBizObj { get;}
		IBizObjList SourceBizObjs { get;}
		void showData(ForceLevel level);
		Actions Actions { get;}
		bool RetrievedBizObjList { get;}
		bool RetrievedCurrentBizObj { get;}

		void clearRetrievedData();

		IBizObj FilterSortCriteria{ get;set;}

		IBizObj getBizObj(object keyValue);
		void updateBizObj();
		void updateBizObj(bool refreshViewsOnly);
		IResults updateBizObj(IBizObj obj);
		void deleteBizObj(object keyValue);
		IBizObj selectBizObj(object keyValue, object source);
		IBizObj createNewBizObj();
		bool CanEdit { get;}
		void bizObjCheckedChanged(IBizObjList uncheckedElements, IBizObjList checkedElements);
		int CurrentPage { get;set;}
	}
	/// <summary>
	/// Kept apart from IBusinessProcess, which declares no initialize method.
	/// </summary>
	public interface IBusinessProcessInternal
	{
		void initialize();
	}
}
