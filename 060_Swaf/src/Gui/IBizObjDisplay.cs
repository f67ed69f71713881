/*
 * A widget that shows one business object, with display and update calls, selection state, an edit
 * privilege and a selection event.
 */
using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for IBizObjDisplay.
	/// </summary>
	public interface IBizObjDisplay : IWidget
	{
		void displayBizObj(IBizObj album);
		void updateBizObj(IBizObj album);

		bool isSelected {get;}
		bool isDisplayingContent {get;}
		Privileges EditPrivilege{get;set;}

		event BizObjSelectedInfo BizObjSelected;
	}
}
