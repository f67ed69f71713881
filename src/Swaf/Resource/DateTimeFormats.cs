/*
 * Date and time format choices taken by the globalization and resource format methods.
 */
namespace Swaf.Resource
{
	public enum DateTimeFormats
	{
		ShortDate, LongDate, ShortTime, LongTime, ShortDateTime, LongDateTime, ShortGeneral, LongGeneral,MonthDay,RC1123,Sortable, UniversalSortable, YearMonth
	}
}
