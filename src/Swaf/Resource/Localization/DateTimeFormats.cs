/*
 * The same thirteen date and time format names as Swaf.Resource.DateTimeFormats, declared in this
 * namespace.
 */
namespace Swaf.Resource.Localization
{
	public enum DateTimeFormats
	{
		ShortDate, LongDate, ShortTime, LongTime, ShortDateTime, LongDateTime, ShortGeneral, LongGeneral,MonthDay,RC1123,Sortable, UniversalSortable, YearMonth
	}
}
