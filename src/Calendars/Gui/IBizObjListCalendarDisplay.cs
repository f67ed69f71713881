using System;
using Swaf.BizObj;

namespace Calendars.Gui
{
	/// <summary>The formats a calendar list widget can show.</summary>
	public enum CalendarView { Day, Week, Month, MonthTitleOnly }

	/// <summary>
	/// A list widget that shows business objects on a calendar, driven by CalendarViewBizProc.
	/// </summary>
	public interface IBizObjListCalendarDisplay
	{
		bool IsInFlow { get; set; }
		DateTime SelectedDate { get; set; }
		DateTime FromDate { get; set; }
		CalendarView CalendarFormat { get; set; }
		void setCalendarFormat(CalendarView format);
		void moveNext();
		void movePrev();
		void clearCalData();
		DateTime[] calcRange();
		void addBizObjList(IBizObj currentView, IBizObj partnerInfo, IBizObjList theList);
	}
}
