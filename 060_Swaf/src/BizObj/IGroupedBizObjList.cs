namespace Swaf.BizObj
{
	/// <summary>
	/// Summary description for IGroupedBizObjList.
	/// </summary>
	public interface IGroupedBizObjList
	{
		/// <summary>
		/// One entry per group of the underlying list.
		/// </summary>
		IBizObjList ListGroups {get;}
		//updates the contents in the ListGroups list
		void updateStore();
	}
}
