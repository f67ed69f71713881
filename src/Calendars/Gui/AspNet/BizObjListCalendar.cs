/*
 * Renders lists of business objects as an ASP.NET calendar in day, week or month layouts.
 * addBizObjList keeps the items that fall inside the visible date range. For each one it builds an
 * item display control from a class name and files it by date in a single-day or multi-day table.
 * Render then picks the layout from CalendarFormat and writes each day cell, rendering the filed
 * controls inside it. View settings such as start date, format, first weekday and sizes live in
 * offline state through getOffline/putOffline, seeded in OnLoad when the widget is registered. A
 * month-cell click posts its date back, and RaisePostBackEvent hands it to the parent calendar
 * view business process.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Calendars.Gui.AspNet;
using System.Collections;
using System.Globalization;

using System.Web;

namespace Calendars.Gui.AspNet
{
  /// <summary>
  /// Renders business object lists as a day, week or month calendar.
  /// </summary>
  [ToolboxData("<{0}:BizObjListCalendar runat=server></{0}:BizObjListCalendar>")]
  public class BizObjListCalendar : Swaf.Gui.AspNet2.UserControl, INamingContainer, IBizObjListCalendarDisplay, IWidget, IPostBackEventHandler
  {
    /// <summary>
    /// Client script text read once by the static constructor from an embedded resource and
    /// registered as a startup script on each render.
    /// </summary>
    private static string s_clientScript;
    private static string s_perCalScript;
    /// <summary>
    /// Culture for day and month names; set at the start of Render and left null for a neutral
    /// culture, so formatting then uses the current culture.
    /// </summary>
    protected CultureInfo m_dateCulture;
    protected string m_parentIds;

    //State
    protected CalendarView m_calFormat;
    /// <summary>
    /// Defaults that OnLoad copies into offline state when an entry is missing; the matching
    /// properties read the state, not these fields.
    /// </summary>
    protected DayOfWeek m_firstDOW = DayOfWeek.Sunday;
    protected DateTime m_fromDate = DateTime.Now;
    protected int m_numDateRanges = 1;
    protected String m_width = "100%", m_height = "100%";
    /// <summary>
    /// Grid sizes written while a view body is produced and read afterwards in Render; m_maxRows of
    /// -1 means no row limit.
    /// </summary>
    protected int m_numRows = 0, m_maxRows = -1, m_numCols = 0, m_numHeaderRows=0;
    protected Boolean m_inFlow = true;
    protected String m_cssClass = "";
    protected String m_onDateClick=null;

    protected IBizObj m_currentView = null;
    protected System.Web.UI.HtmlTextWriter m_writer = null;
    /// <summary>
    /// Maps a midnight date to an IList of item displays for that day; filled by addBizObjList and
    /// looked up by every layout when it writes a day cell.
    /// </summary>
    protected IDictionary m_singleDayContentData = new Hashtable();
    /// <summary>
    /// Maps a start date to a two-element array of end date and display; a later range item
    /// starting on the same date replaces the earlier entry.
    /// </summary>
    protected IDictionary m_multiDayContentData = new Hashtable();
        
    public BizObjListCalendar()
    {
      // Drops the time of day so m_fromDate lines up with the midnight keys of the content tables.
      m_fromDate = new DateTime(m_fromDate.Year, m_fromDate.Month, m_fromDate.Day);
    }

    public BizObjListCalendar(ActiveWidget widget): base(widget)
    {
      m_fromDate = new DateTime(m_fromDate.Year, m_fromDate.Month, m_fromDate.Day);
    }

    static BizObjListCalendar()
    {
      System.IO.StreamReader reader;
      // Runs once before the type is first used; the whole script is read into memory and the
      // reader closed.
      reader = new System.IO.StreamReader(AssRez.Instance.getResource("Calendars.Gui.AspNet.ClientCalScript.js"));
      s_clientScript = reader.ReadToEnd();
      reader.Close();
    }


    /// <summary>
    /// Always reports a list widget; assigned values are ignored.
    /// </summary>
    public override Swaf.Gui.BizProcWidgetType BizProcWidgetType
    {get{return BizProcWidgetType.list;} set{}}

    /// <summary>
    /// Removes the child display controls and empties the single-day table; the multi-day table
    /// keeps its entries.
    /// </summary>
    public void clearCalData()
    {
      this.Controls.Clear();
      m_singleDayContentData.Clear();
    }

    /// <summary>
    /// partnerInfo supplies dateField, endDateField (empty when there is none), isRange,
    /// widgetClass and name; items are tested one by one while the cursor walks the list.
    /// </summary>
    public void addBizObjList(IBizObj currentView, IBizObj partnerInfo, IBizObjList theList)
    {
      this.m_currentView = currentView;
      // getFirstDate also reloads FromDate from offline state, so the range reflects the stored
      // start date.
      DateTime cFirstDate = getFirstDate();
      // List may contain items exactly one day after last date in determining range, since
      // default time for holidays in 00:00:00 and last visible time is 23:59:59
      DateTime cLastDate = getLastDate() + new TimeSpan(1, 0, 0, 0);
      String widgetClass = partnerInfo["widgetClass"].ToString();
      // An empty widgetClass falls back to the basic item display class named here.
      if(widgetClass == "")
        widgetClass = "Calendars.Gui.AspNet.BasicCalendarItemDisplay,SolveLio";
      IBizObjCursor cursor = theList.createCursor();
      // When endDateField is empty, itemEndDate stays MinValue, so only the start date can select
      // an item.
      DateTime itemDate = DateTime.MinValue, itemEndDate = DateTime.MinValue;
      bool isRange = (bool)partnerInfo["isRange"];
      string dateField = partnerInfo["dateField"].ToString(),
        endDateField = partnerInfo["endDateField"].ToString();
      int curCursor = 0;
      while (!cursor.eof)
      {
        itemDate = (DateTime)cursor.currentElement[dateField];
        // Truncated to midnight so it equals the keys the layouts look up, which start at a
        // midnight date and step by whole days.
        itemDate = new DateTime(itemDate.Year, itemDate.Month, itemDate.Day);
        if(endDateField != "")
          itemEndDate = (DateTime)cursor.currentElement[endDateField];
        // Both bounds are inclusive; a range item is also kept when only its end date lies inside
        // the range.
        if ( ( itemDate >= cFirstDate && itemDate <= cLastDate )
          || ( isRange && itemEndDate >= cFirstDate && itemEndDate <= cLastDate ))
        {
          // callCtor builds the display from the class name; an object not implementing
          // ICalendarItemDisplay gives null and is skipped.
          ICalendarItemDisplay display = Cmn.callCtor(widgetClass) as ICalendarItemDisplay;
          if (display != null)
          {
            if(display is Control)
            {
              ((Control)display).ID = partnerInfo["name"].ToString() + itemDate.DayOfYear.ToString() + "_" + curCursor.ToString();
            this.Controls.Add((Control)display);
            }
          // show receives the cursor positioned on the current element.
          display.show(partnerInfo, cursor);
          if (isRange)
            m_multiDayContentData[itemDate] = new object[2] { itemEndDate, display };
          else
          {
            // Several items on one day share one list, kept in list order.
            IList existingItems = m_singleDayContentData[itemDate] as IList;
            if (existingItems == null)
              m_singleDayContentData[itemDate] = existingItems = new ArrayList();
            existingItems.Add(display);
          }
          }
        }
        // Moves on only when the position still equals the counter; if show moved the cursor
        // itself, that position is used instead of moving again.
        if(curCursor == cursor.currentPosition)
          cursor.moveNext();
        curCursor++;
      }
    }

    public DateTime[] calcRange()
    {
      // Returns the inclusive first and last visible dates, without the extra day addBizObjList
      // allows.
      return new DateTime[] { getFirstDate(), getLastDate() };
    }
    
    public DateTime SelectedDate
    {
      get{return FromDate;}
      set{FromDate = value;}
    }

    public DateTime FromDate
    {
      get{return m_fromDate;}
      // Truncates to midnight and stores the date offline, so getFirstDate, which reloads it from
      // state, sees the new value.
      set{
        m_fromDate = value;
        m_fromDate = new DateTime(m_fromDate.Year, m_fromDate.Month, m_fromDate.Day);
        putOffline("m_fromDate", m_fromDate);
      }
    }

    public DayOfWeek FirstDayOfWeek
    {
      // The cast needs a stored value; OnLoad seeds one from m_firstDOW.
      get{return (DayOfWeek)getOffline("m_firstDOW");}
      set{putOffline("m_firstDOW", value);}
    }

    public CalendarView CalendarFormat
    {
      get{ 
        // With no stored format the calendar behaves as a day view.
        if(getOffline("m_calFormat") == null)
          return CalendarView.Day;
        else return (CalendarView) getOffline("m_calFormat"); }
      set{setCalendarFormat(value);}
    }

    public void setCalendarFormat(CalendarView format)
    {
      putOffline("m_calFormat", format);
    }

    /// <summary>
    /// Steps by one day, one week or one month according to the format, whatever NumRanges is;
    /// AddMonths clamps the day, so Jan 31 becomes the last day of February.
    /// </summary>
    public void moveNext()
    {
      switch(CalendarFormat)
      {
        case CalendarView.Day:
          m_fromDate = m_fromDate.AddDays(1);
          break;
        case CalendarView.Month:
        case CalendarView.MonthTitleOnly:
          m_fromDate = m_fromDate.AddMonths(1);
          break;
        case CalendarView.Week:
          m_fromDate =  m_fromDate.AddDays(7);
          break;
      }
      // Stored offline so the next getFirstDate call, which reloads from state, keeps the moved
      // date.
      putOffline("m_fromDate", m_fromDate);
    }

    public void movePrev()
    {
      switch(CalendarFormat)
      {
        case CalendarView.Day:
          m_fromDate -= new TimeSpan(1, 0, 0, 0);
          break;
        case CalendarView.Month:
        case CalendarView.MonthTitleOnly:
          m_fromDate = m_fromDate.AddMonths(-1);
          break;
        case CalendarView.Week:
            m_fromDate =  m_fromDate.Subtract(new TimeSpan (7, 0, 0,0 ,0));
          break;
      }
      putOffline("m_fromDate", m_fromDate);
    }

    public void moveToday()
    {
    }

    public int NumRanges
    {
      // Cast from offline state; OnLoad seeds the value from m_numDateRanges.
      get{return (int)getOffline("m_numDateRanges");}
      set{putOffline("m_numDateRanges", value);}
    }

    public Boolean IsInFlow
    {
      get{return (bool)getOffline("m_inFlow");}
      set{putOffline("m_inFlow", value);}
    }

    public int MaxRowsToDisplay
    {
      // Held only in the field, not in offline state like the neighbouring properties.
      get{return m_maxRows;}
      set{m_maxRows = value;}
    }

    public string Width
    {
      get{return (string)getOffline("m_width");}
      set{putOffline("m_width", value); }
    }

    public string Height
    {
      get{return (string)getOffline("m_height");}
      set{putOffline("m_height", value); }
    }

    public string OnDateClick
    {
      get{return (string)getOffline("m_onDateClick");}
      set{putOffline("m_onDateClick", value);}
    }

    public string CssClass
    {
      get{return (string)getOffline("m_cssClass");}
      set{putOffline("m_cssClass", value); }
    }

    protected override void OnLoad(EventArgs e)
    {
      // Only when no active widget exists under WidgetId: registers one, restores the start date,
      // and fills each missing state entry so the casting getters have values.
      if(!BPC.ActiveWidgets.ContainsKey(WidgetId))
      {
        ActiveWidget active = new ActiveWidget(this, BPC, State);
        BPC.defineActiveWidget(active);
        if (State.State["m_fromDate"] != null)
          m_fromDate = (DateTime)State.State["m_fromDate"];
        if (State.State["m_inFlow"] == null)
          State.State["m_inFlow"] = m_inFlow;
        if (State.State["m_calFormat"] == null)
          State.State["m_calFormat"] = CalendarFormat;
        if (State.State["m_width"] == null)
          State.State["m_width"] = Width;
        if (State.State["m_height"] == null)
          State.State["m_height"] = Height;
        if (State.State["m_cssClass"] == null)
          State.State["m_cssClass"] = CssClass;
        if (State.State["m_numDateRanges"] == null)
          State.State["m_numDateRanges"] = m_numDateRanges;
        if (State.State["m_firstDOW"] == null)
          State.State["m_firstDOW"] = m_firstDOW;
        if (State.State["m_onDateClick"] == null)
          State.State["m_onDateClick"] = OnDateClick;
      }
    }

    public string ViewTitle
    {
      // Writes the title straight into m_writer as a side effect and returns an empty string; it
      // writes nothing outside Render, where m_writer is set.
      get
      {
        if (m_writer != null)
        {
          switch (CalendarFormat)
          {
            case CalendarView.Day:
              getCalDayTitle(m_writer);
              break;
            case CalendarView.Month:
            case CalendarView.MonthTitleOnly:
              getCalMonthTitle(m_writer, CalendarFormat);
              break;
            case CalendarView.Week:
              getCalWeekTitle(m_writer);
              break;
          }
        }
        return "";
      }
    }

    public string ViewBody
    { 
      // Like ViewTitle, writes the body for the current format into m_writer and returns an empty
      // string.
      get
      {
        if (m_writer != null)
        {
          switch (CalendarFormat)
          {
            case CalendarView.Day:
              getCalDayHtml(m_writer);
              break;
            case CalendarView.Month:
            case CalendarView.MonthTitleOnly:
              getCalMonthHtml(m_writer, CalendarFormat);
              break;
            case CalendarView.Week:
              getCalWeekHtml(m_writer);
              break;
          }
        }
        return "";
      }
    }

    public override string ContentName
    {
      get
      {
        // A readOnlyTemplate on the current view replaces the base content name.
        if (m_currentView != null && !Cmn.IsEmpty(m_currentView["readOnlyTemplate"]))
          return (string)m_currentView["readOnlyTemplate"];
        return base.ContentName;
      }
      set
      {
      }
    }

    protected override void Render(HtmlTextWriter writer)
    { 
      m_writer = writer;
      // Falls back to the built-in culture's base name when the current one is empty.
      string lanCultureName = Application.currentApp.resMgr.CurrentCulture["dotNetBaseCulture"].ToString();
      if (Cmn.IsEmpty(lanCultureName))
        lanCultureName = Application.currentApp.resMgr.BuiltInCulture["dotNetBaseCulture"].ToString();
      bool specialLanHack = (lanCultureName == "ko");
      // Bare "ko" is mapped to a specific culture, since neutral cultures are dropped below.
      if(specialLanHack)
        lanCultureName = "ko-KR";
      m_dateCulture = new CultureInfo(lanCultureName, false);
      // A neutral culture becomes null, so date formatting falls back to the current culture.
      if (m_dateCulture.IsNeutralCulture)
        m_dateCulture = null;
 
      // With a readOnlyTemplate the base control renders instead of the calendar markup.
      if (m_currentView != null && !Cmn.IsEmpty(m_currentView["readOnlyTemplate"]))
      {
        base.Render(writer);
      }
      else
      {
		// data-options carries the parent business process IDs as JSON; the lowercased format name
		// gives classes such as calendar-month-view.
		string initOptions = string.Format("{{\"parentBizProc\": \"{0}\" }}" ,
                    base.ParentBizProcIds);
      writer.Write(string.Format(
        "<div id='{0}' class='calendarArea calendar-{3}-view syrorel-ui syrorel-asp-calendar {1}' data-options='{2}'>",
        this.WidgetId, CssClass, initOptions, CalendarFormat.ToString().ToLower()));
      // ViewTitle and ViewBody write into the writer and return empty strings, so these calls add
      // only the title and body the getters wrote.
      writer.Write(ViewTitle);
      writer.Write(ViewBody);
      writer.Write("</div>");
      }

      IDictionary args = new Hashtable();
      // Row count is capped by m_maxRows unless it is negative, e.g. 6 rows with a maximum of 4
      // gives 4.
      if (m_numRows <= m_maxRows || m_maxRows < 0)
        args["NumRows"] = m_numRows;
      else
        args["NumRows"] = m_maxRows;
      args["NumCols"] = m_numCols;
      args["NumHeaderRows"] = m_numHeaderRows;
      args["WeekView"] = (CalendarFormat == CalendarView.Week || CalendarFormat == CalendarView.Day) ? "true" : "false";
      // True only when both size fields still hold "100%".
      args["SizeToOuterParent"] = (m_width != "100%" || m_height != "100%") ? "false" : "true";
      args["WidgetId"] = this.WidgetId;
      // Registered by type and key "BizObjCal", so several calendars on one page add the script
      // once.
      Page.ClientScript.RegisterStartupScript(this.GetType(), "BizObjCal", s_clientScript, true);
    }

    // Gets the first date in the displayed range. For month views this is the
    // configured first day of the week on or before the first of the month,
    // for week views the Monday on or before fromDate.
    protected DateTime getFirstDate()
    {
      // The setter truncates the stored date and stores it again.
      if(getOffline("m_fromDate") != null)
        FromDate = (DateTime) getOffline("m_fromDate");
      DateTime retVal = m_fromDate;
      switch (CalendarFormat)
      {
        case CalendarView.Month:
        case CalendarView.MonthTitleOnly:
          retVal = new DateTime(retVal.Year, retVal.Month, 1);
          // Example: the first of the month is a Wednesday (3) and the week starts Sunday (0), so
          // offset 3 steps back to Sunday; a month starting Sunday with Monday first gives -1,
          // wrapped to 6.
          int offset = (int)retVal.DayOfWeek;
          offset -= (int)FirstDayOfWeek;
          if (offset < 0) offset += 7;
          retVal -= new TimeSpan(offset, 0, 0, 0);
          break;
        case CalendarView.Week:
          // Sunday (0) becomes -1 and wraps to 6, so a Sunday goes back six days; Thursday (4)
          // goes back three.
          offset = (int)retVal.DayOfWeek;
          offset--;
          if (offset < 0) offset += 7;
          retVal -= new TimeSpan(offset, 0, 0, 0);
          break;
      }
      return retVal;
    }

    // Gets the last date in the displayed range. Depending on the current
    // CalendarFormat it adds the number of days needed to cover the ranges.
    protected DateTime getLastDate()
    {
      DateTime retVal = getFirstDate();
      switch (CalendarFormat)
      {
        case CalendarView.Month:
        case CalendarView.MonthTitleOnly:
          int month = retVal.Month;
          int numCalendarCells = 1;
          // Counts the months the grid must reach; a grid starting in the previous month needs one
          // more month change.
          int numTargetMonths = NumRanges;
          if (retVal.Month != m_fromDate.Month)
            numTargetMonths++;
          // From here retVal stays on the weekday before the grid's first weekday, so stepping by
          // weeks always ends the grid on a complete week.
          retVal -= new TimeSpan(1, 0, 0, 0);
          while (numCalendarCells <= numTargetMonths)
          {
            retVal += new TimeSpan(7, 0, 0, 0);
            if (retVal.Month != month)
            {
              month = retVal.Month;
              numCalendarCells += 1;
            }
            // Stops early when the week ends exactly on a month's last day and the target is
            // reached; otherwise the loop runs until the count exceeds the target.
            if (((retVal + new TimeSpan(1, 0, 0, 0)).Month != month) && (numCalendarCells == numTargetMonths))
              break;
          }
          // Example: March 2024 with Sunday first starts Feb 25 and ends Sat Apr 6, six rows.
          break;
        case CalendarView.Week:
          // Example: two ranges from a Monday end on the Sunday thirteen days later.
          retVal += new TimeSpan(7 * NumRanges - 1, 0, 0, 0);
          break;
      }
      return retVal;
    }

    protected void getCalDayTitle(System.Web.UI.HtmlTextWriter writer)
    {
      writer.Write("<div class='CalTitle CalDayTitle'>");
      // The long form gives text such as "Friday, March 1 2024" in an English culture.
      writer.Write(m_fromDate.ToString("dddd, MMMM d yyyy", m_dateCulture));
      writer.Write("</div>");

    }

    protected void getCalDayHtml(System.Web.UI.HtmlTextWriter writer)
    {
      // Uses m_fromDate directly, so the day shown is the stored date rather than a range.
      DateTime cur = m_fromDate;
      m_numRows = 1;
      m_numCols = 1;
      // The cell id is year.month.day without zero padding, e.g. "2024.3.1".
      writer.Write("<div id='");
      writer.Write(cur.Year);
      writer.Write(".");
      writer.Write(cur.Month);
      writer.Write(".");
      writer.Write(cur.Day);
      writer.Write("' class='day CalBody'><div class='content'>");
      IList eachOfTheseItemsForDay = m_singleDayContentData[cur] as IList;
      if (eachOfTheseItemsForDay != null)
      {
        foreach (Control each in eachOfTheseItemsForDay)
          each.RenderControl(writer);
      }
      writer.Write("</div></div>");
    }

    protected void getCalWeekTitle(System.Web.UI.HtmlTextWriter writer)
    {
    }

    protected void getCalWeekHtml(System.Web.UI.HtmlTextWriter writer)
    {
      // Week layout always reports two columns; rows grow by three per week below.
      m_numCols = 2;
      DateTime cur = getFirstDate();
      DateTime lastDate = getLastDate();
      Boolean dayOfWeekShown = false;
      
      writer.Write(String.Format("<div class='{0}  syrorel-ui syrorel-asp-calendar'>", CssClass));
      writer.Write(String.Format("<div id='{0}' class='calendarArea'",
        this.WidgetId));
      writer.Write(">");
      // Each outer pass writes seven consecutive days, one DayInRange block each.
      while (cur <= lastDate)
      {
        for (int i = 1; i <= 7; i++)
        {
          writer.Write("<div class='DayInRange'");
          writer.Write(">");
          writer.Write("<div ");
          // Only the first day header of the whole view receives the id h1.
          if (!dayOfWeekShown)
          {
            dayOfWeekShown = true;
            writer.Write("id='h1' ");
          }
          writer.Write("class='header'>");
          writer.Write(cur.ToString("dddd, MMM d", m_dateCulture));
          writer.Write("</div>");
          // The day block id uses dashes, e.g. "2024-3-1".
          writer.Write("<div id='");
          writer.Write(cur.Year);
          writer.Write("-");
          writer.Write(cur.Month);
          writer.Write("-");
          writer.Write(cur.Day);
          writer.Write("' class='day'><div class='contentDay'><div class='properties'>");
          IList eachOfTheseItemsForDay = m_singleDayContentData[cur] as IList;
          if (eachOfTheseItemsForDay != null)
          {
            foreach (Control each in eachOfTheseItemsForDay)
              each.RenderControl(writer);
          }
          writer.Write("</div></div></div>"); // properties,days && dayOfWeek
          cur += new TimeSpan(1, 0, 0, 0);
          writer.Write("</div>");
        }
        m_numRows += 3;
      }
      writer.Write("</div>");
      writer.Write(String.Format("</div>"));
    }

    protected void getCalMonthTitle(System.Web.UI.HtmlTextWriter writer, CalendarView level)
    {
    }

    protected void getCalMonthHtml(System.Web.UI.HtmlTextWriter writer, CalendarView level)
    {
      m_numCols = 7;
      m_numHeaderRows = 1;
      DateTime cur = getFirstDate();
      DateTime lastDate = getLastDate();
      writer.Write("<table id=t1 border=0 cellspacing=0 cellpadding=0 width='100%'>" +
                   "<tr>");
      // Header names come from the first seven grid dates, so they follow FirstDayOfWeek.
      DateTime tblColBuilder = cur;
      for (int i = 0; i < 7; i++)
      {
        writer.Write("<td id='h1' style='width:14.2857%;'><div class='header'>");
        // MonthTitleOnly shows just the first letter of each abbreviated day name.
        if (level == CalendarView.Month)
          writer.Write(tblColBuilder.ToString("ddd", m_dateCulture));
        else
          writer.Write(tblColBuilder.ToString("ddd", m_dateCulture)[0]);
        writer.Write("</div></td>");
        tblColBuilder += new TimeSpan(1, 0, 0, 0);
      }
      writer.Write("</tr>");

      int lastMonth = -1;
      int previousOrFollowingmonth = (m_fromDate.Month + 1) == 13 ? 1 : m_fromDate.Month + 1;
      string cellClass = "DayInRange";
      // Chosen so the flip forced on the first cell makes leading days of the previous month
      // DayOutOfRange and days of m_fromDate's month DayInRange; after that the class alternates
      // at each month change.
      if (cur.Month == FromDate.Month)
        cellClass = "DayOutOfRange";

      while (cur <= lastDate)
      {
        int firstDayOfRow = cur.AddDays(-1).Month;
        int lastDayOfRow = cur.AddDays(6).Month;
        // MonthTitleOnly adds a full-width title, named after the date a week ahead, when the
        // month changes between the day before the row and its last day and more than eight grid
        // days remain.
        if (level == CalendarView.MonthTitleOnly && lastDayOfRow != firstDayOfRow && cur.AddDays(8) < lastDate)
          writer.Write(String.Format("<tr class='calHeaderRow'><td colspan='7'>{0}</td></tr>", cur.AddDays(7).ToString("MMMM yyyy")));

        writer.Write("<tr class='calDayRow'>");
        for (int i = 1; i <= 7; i++)
        {
          IList eachOfTheseItemsForDay = m_singleDayContentData[cur] as IList;
          string cellText = cur.Day.ToString();
          int cellMonth = cur.Month;
          // lastMonth starts at -1, so the first cell and the first cell of each later month take
          // this branch.
          if (cellMonth != lastMonth)
          {
            if (level == CalendarView.Month)
            {
              cellText = cur.ToString("MMMM d", m_dateCulture);
              // In Month view the first day of a month shows its name, e.g. "March 1" is 7
              // characters and becomes "Mar 1", while "May 1" stays.
              if (cellText.Length > 6)
                cellText = cur.ToString("MMM d", m_dateCulture);
            }
            lastMonth = cellMonth;
            if (cellClass == "DayOutOfRange")
              cellClass = "DayInRange";
            else
              cellClass = "DayOutOfRange";
          }
          string extraMonthClass = "";
          string extraMonthStyle = "";
          if (eachOfTheseItemsForDay != null)
          {
            // Each item may add CSS classes and inline style to its cell through the ref strings
            // before the cell is written.
            foreach (ICalendarItemDisplay each in eachOfTheseItemsForDay)
            {
              each.updateDayCellCssClass(ref extraMonthClass);
              each.updateDayCellCssStyle(ref extraMonthStyle);
            }
          }
          writer.Write("<td class='");writer.Write(cellClass);writer.Write("'><div onclick=\"");
          // Clicking the cell posts back its date as a short date string.
          writer.Write(getCellClickEventHandler(cur));
          writer.Write("\" class='innerDay ");writer.Write(extraMonthClass);writer.Write("'");
          if(extraMonthStyle != "" && extraMonthStyle != null)
          {
            writer.Write(" style='");writer.Write(extraMonthStyle);writer.Write("'");
          }
          writer.Write("><span class='DayOfMonth'>");writer.Write(cellText);writer.Write("</span>");
          writer.Write("<div class='properties'>");
          if (eachOfTheseItemsForDay != null)
          {
            foreach (ICalendarItemDisplay each in eachOfTheseItemsForDay)
            {
              // Displays that are not controls only affect the cell class and style.
              if (each is Control)
                ((Control)each).RenderControl(writer);
            }
          }
          writer.Write("</div></div></td>");
          cur += new TimeSpan(1, 0, 0, 0);
        }
        writer.Write("</tr>");
        // Counts week rows for the NumRows value built in Render.
        m_numRows++;
      }
      writer.Write("</table>\n");
    }

    /// <summary>
    /// Virtual so a subclass can replace the click script; the date text uses the current culture's
    /// short date pattern and the postback is registered for event validation.
    /// </summary>
    protected virtual string getCellClickEventHandler(DateTime date)
    {
      String retVal =
        this.Page.ClientScript.GetPostBackEventReference(
          this, date.ToShortDateString(),
          true
        );
      return retVal;
    }

    #region IPostBackEventHandler Members

    public void RaisePostBackEvent(string eventArgument)
    {
      // Parses the short date string built for the clicked cell, using the current culture.
      DateTime date = DateTime.Parse( eventArgument );
      // The date goes to the first parent business process; any process other than
      // CalendarViewBizProc ignores it.
      ActiveBizProc abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
      if (abp.BizProc is CalendarViewBizProc)
        ((CalendarViewBizProc) abp.BizProc).selectDate( date );
    }

    #endregion
  }
}
