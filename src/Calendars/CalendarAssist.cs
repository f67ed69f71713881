/*
 * Builds short display text for an event's time span. Same-day events show times, or the date for
 * all-day events. Longer events show a day count with month/day dates and, unless all-day, the
 * times.
 */
using System;
using Swaf;
using Swaf.BizRule;
using Alronia;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;

namespace Calendars
{
  public class CalendarAssist
  {
    public static string calcDisplayName(DateTime startDate, DateTime endDate,
      bool allDayEvent, bool alwaysIncludeDate)
    {
      string returnStr = "";
      // Only calendar dates are compared, so times decide nothing here.
      if (startDate.Date == endDate.Date)
      {
        if (!allDayEvent)
        {
          // Equal start and end times show the single start time.
          if (startDate.TimeOfDay == endDate.TimeOfDay)
            returnStr = startDate.ToShortTimeString();
          else if(!alwaysIncludeDate)
            returnStr = string.Format("{0} - {1}", startDate.ToShortTimeString(),
              endDate.ToShortTimeString());
          else
            returnStr = string.Format("{0} {1} - {2}",
              DateFormattingNode.FormatDate(startDate, "easyDateOnly", true),
              startDate.ToShortTimeString(),
              endDate.ToShortTimeString());
        }
        else
          returnStr = DateFormattingNode.FormatDate(startDate, "easyDateOnly", true);
      }
      else
      {
        // The day count ignores time of day: 3/1 11 PM to 3/2 1 AM counts as 1 day. A timed event
        // then reads like "1 day, 3/1 11:00 PM till 3/2 1:00 AM" under en-US formatting.
        TimeSpan ts = endDate.Date - startDate.Date;
        // Only exactly 1 uses the singular; 0 or negative counts read "days".
        string daysStr = ts.Days == 1 ? "day" : "days";

        if (!allDayEvent)
        {
          returnStr = string.Format("{0} {1}, {2} {3} till {4} {5}", 
            ts.Days,
            daysStr,
            startDate.ToString("M/d"),
            startDate.ToShortTimeString(),
            endDate.ToString("M/d"),
            endDate.ToShortTimeString());
        }
        else
        {
          returnStr = string.Format("{0} {1}, {2} till {3}",
            ts.Days,
            daysStr,
            startDate.ToString("M/d"),
            endDate.ToString("M/d"));
        }
      }
      return returnStr;
    }
  }
}
