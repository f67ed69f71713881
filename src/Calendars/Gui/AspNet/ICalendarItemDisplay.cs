using Swaf.BizObj;

namespace Calendars.Gui.AspNet
{
	/// <summary>
	/// Shows a calendar's items of one day inside its day cell, and may change that cell's css
	/// class and style.
	/// </summary>
	public interface ICalendarItemDisplay
	{
		void show(IBizObj partnerInfo, IBizObjCursor listItem);
		void updateDayCellCssClass(ref string cellClass);
		void updateDayCellCssStyle(ref string cellStyle);
	}
}
