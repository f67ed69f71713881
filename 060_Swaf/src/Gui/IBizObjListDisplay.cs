using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for IBizObjListDisplay.
	/// </summary>
	public interface IBizObjListDisplay : IWidget
	{
		/// <summary>
		/// Renders the objects reachable through the cursor.
		/// </summary>
		void showBizObjs(IBizObjCursor list);

		IBizObj SelectedBizObj {get;set;}
		/// <summary>
		/// Selection by key, so the object itself need not be at hand.
		/// </summary>
		object SelectedBizObjKeyValue { get; set; }

		/// <summary>
		/// Fills the given list with the selected objects instead of returning a new one.
		/// </summary>
		void getSelectedBizObjs(IBizObjList selected);
		void setSelectedBizObjs(IBizObjList selected);
		void updateBizObjs();
		void refresh();
		Privileges EditPrivilege{get;set;}
		/// <summary>
		/// Kept as a string.
		/// </summary>
		string MaxElements { get; set; }

		event BizObjSelectedInfo BizObjSelected;
		event BizObjChanged BizObjUpdated;
		event BizObjChanged BizObjDeleted;
		event BizObjChanged BizObjAdded;

	}

	/// <summary>
	/// Making sure this doesn't break any old polymorphic frugalities
	/// used to test that IBizObjListDisplay
	/// were only displaying a singular list
	/// </summary>
	public interface IBizObjListDisplay2 : IBizObjListDisplay, IWidget
	{
		/// <summary>
		/// Rule names used to load the list and the detail of the selected item.
		/// </summary>
		string DataDetailBizRule { get; set; }
		string DataSourceBizRule { get; set; }
		object DataSourceBizRuleParam { get; set; }
	}
}
