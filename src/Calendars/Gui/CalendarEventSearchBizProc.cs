using System;
using Swaf;
using Swaf.Gui;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Security;

namespace Calendars.Gui
{
  /// <summary>
  ///   Base implementation for a CalendarEventSearch business process.
  /// </summary>
  public class CalendarEventSearchBizProc : BaseBusinessProcess
  {

    /// <summary>
    ///   Initializes a new instance of the CalendarEventSearchBizProc class.
    /// </summary>
    /// <param name="procState">  State of the process. </param>
    public CalendarEventSearchBizProc(ActiveBizProc procState)
      : base(procState)
    {
      // The search object is only created once per process state, so criteria the user has entered
      // survive when the process is rebuilt.
      if (State.InProgressAddBizObj == null)
        State.InProgressAddBizObj = createNewBizObj();
    }

    /// <summary>
    /// The setup rule names.
    /// </summary>
    protected override void setupRuleNames()
    {
    }

    /// <summary>
    /// Gets a value indicating the edit priv.
    /// </summary>
    /// <value>
    /// The edit priv.
    /// </value>
    public override Privileges CurrentEditPrivilege
    {
      get { return Privileges.Edit; }
    }


    /// <summary>
    ///   Create a new minimal detail level Calendar event search Business object.
    /// </summary>
    /// <returns>  A new CalendarEventSearch Business object. </returns>
    public override IBizObj createNewBizObj()
    {
      IBizObj bizObj = base.createNewBizObj();

      DateTime startTS = DateTime.UtcNow;
      // Working from the first of the month makes the window cover one month back and six months
      // ahead. For example, on 15 May the range is 1 April to 1 November.
      startTS = new DateTime(startTS.Year, startTS.Month, 1, 0, 0, 0);//midnight of the first day of this month
      startTS = startTS.AddMonths(-1);
      bizObj.put("startTime", startTS);

      startTS = startTS.AddMonths(7);
      // This key is written as "endTime", which is what getFilterSortCriteria reads.
      bizObj.put("endTime", startTS);

      return bizObj;
    }

    /// <summary>
    /// Gets the name of the object for the type.
    /// </summary>
    /// <value>
    /// The name of the type.
    /// </value>
    protected override string BizObjTypeName
    {
      get
      {
        return ("CalendarSearch");
      }
    }


    /// <summary>
    /// Updates the biz object.
    /// </summary>
    /// <param name="obj">            The object. </param>
    /// <param name="callAfterUpdate">  true to call after update. </param>
    /// <returns>
    /// A Swaf.IResults.
    /// </returns>
    public override IResults updateBizObj(IBizObj obj, bool callAfterUpdate)
    {
      // A search only changes the parent process's filter and clears its data; nothing is saved
      // here, so null is returned.
      ActiveBizProc parentCalBizProc = m_procState.getParentBizProc("pushCriteria");
      if (parentCalBizProc != null)
      {
        parentCalBizProc.BizProc.FilterSortCriteria = getFilterSortCriteria(obj,parentCalBizProc.BizProc.FilterSortCriteria);
        parentCalBizProc.BizProc.clearRetrievedData();
      }
      return null;
    }

    /// <summary>
    ///   Gets the filter sort criteria for the selected start and end times.
    /// </summary>
    /// <param name="obj">     The object. </param>
    /// <param name="filterOp"></param>
    /// <returns>  The filter sort criteria. </returns>
    protected IBizObj getFilterSortCriteria(IBizObj obj, IBizObj filterOp)
    {
      // The criteria passed in are replaced by a fresh filter, so any filters the parent had
      // before are dropped.
      filterOp = App.bizObjMgr.create("FilterSortOptions");
      if (CurrentBizObj != null)
      {
        filterOp.put("filterIsAnd", true);
        IBizObjList list = filterOp["filterOptions"] as IBizObjList;
        IBizObj row = list.insertNew();
        row.put("field", "cal.startTime");
        row.put("criteria", ">=");
        row.put("value", CurrentBizObj["startTime"]);

        row = list.insertNew();
        row.put("field", "cal.endTime");
        row.put("criteria", "<=");
        row.put("value", CurrentBizObj["endTime"]);
      }
      return filterOp;
    }

    /// <summary>
    /// Updates the biz object.
    /// </summary>
    /// <param name="refreshOnly">  true to refresh only. </param>
    public override void updateBizObj(bool refreshOnly)
    {
      //lets override the default bizObjProc updatebizObj prior to clearing the bizObj from the id
      IBizObj bizObj = State.InProgressAddBizObj;
      // The base update clears the in-progress object, so it is saved first and put back
      // afterwards to keep the search criteria.
      base.updateBizObj(refreshOnly);
      State.InProgressAddBizObj = bizObj;
    }

    /// <summary>
    ///   Cancel edits.
    /// </summary>
    public override void cancelEdits()
    {
      // Cancelling resets the criteria to the default date window instead of going back to the
      // user's last search.
      base.updateBizObj(State.InProgressAddBizObj = createNewBizObj());
    }
  }
}
