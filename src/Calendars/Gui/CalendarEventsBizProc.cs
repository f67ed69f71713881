/*
 * Edits the events of one calendar, the one whose id is in the process state under "pid", as a
 * list that ends in a blank row for new events. The list rule is asked for full details, and for
 * locations too when the state flag "includeLocations" is true. Edit rights come from the
 * calendar's own app-function privilege. setupActions registers a RefreshEnrollment action, and
 * updateActionState then enables or disables it for the selected event.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;

namespace Calendars.Gui
{
    /// <summary>Editing calendar events.</summary>
    public class CalendarEventsBizProc : BaseBusinessProcess {
        public CalendarEventsBizProc(ActiveBizProc procState) : base(procState) {
        }

        protected override void setupRuleNames() {
            m_getBizObjListRule = "getCalendarEvents";
            m_updateBizObjRule = "updateCalendarEvent";
            m_deleteBizObjRule = "deleteCalendarEvent";
            m_getBizObjDetailsRule = "getCalendarEventDetails";
        }

        protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort) {
            bool includeLocations = Cmn.IsTrue(State.State.get("includeLocations"));
            return new object[]{parentId, filterSort, DetailLevel.fullDetails, includeLocations, -1};
        }

        public override Privileges CurrentEditPrivilege {
            get {
                object parent = m_procState.get("pid");
                // For pid "abc" the privilege looked up is "AppFunctions.abc". With no pid, the
                // privilege is None.
                return parent != null ? CurrentPrincipal.getPrivilege("AppFunctions." + parent) : Privileges.None;
            }
        }
       
        protected override void getBizObjList() {
            base.getBizObjList();
            if(m_bizobjs != null && (m_bizobjs.Count == 0 || (m_bizobjs.Count > 0 && !m_bizobjs[m_bizobjs.Count -1].isNew))) {
                m_bizobjs.Add(createNewBizObj());
            }
        }

        public override IBizObj createNewBizObj() {
            IBizObj obj = base.createNewBizObj();
            obj.put("id", new Swaf.BGuid.Guid());
            obj.put("calendarId", this.m_procState.get("pid"));
            DateTime gmNow = DateTime.UtcNow;
            DateTime gmStart = gmNow.AddHours(1); //Default just selects the beginning of the next hour
            // Minutes, seconds and smaller parts are dropped after adding an hour. At 14:37 UTC
            // the default start is 15:00 and the end, set below, is 16:00.
            gmStart = new DateTime(gmStart.Year, gmStart.Month, gmStart.Day, gmStart.Hour, 0, 0);
            obj.put("startTime", gmStart);
            obj.put("endTime", gmStart.AddHours(1));
            return obj;
        }

        protected override string BizObjTypeName {get {return "CalendarEvent";}}
        public void refreshEnrollment(Object dummy) { 
        }

        public override void updateActionState() {
            base.updateActionState();
            // With no selected event, the action is left as it was. Otherwise its parameter
            // becomes the selected event's key, and it is enabled only when that event's type
            // allows enrollment.
            if(m_currentBizObj != null) {
                bool enableEnrollmentrefresh = (bool)m_currentBizObj.get("type.allowEnrollment");
                GenericAction act = (GenericAction)Actions["RefreshEnrollment"];
                act.CurrentParameterOption = CurrentBizObjKeyValue;
                act.Availability = enableEnrollmentrefresh ? ActionAvailability.enabled : ActionAvailability.disabled;
            }
        }
        protected override void setupActions() {
            base.setupActions();
            // This name must match the lookup in updateActionState, which casts the entry back to
            // GenericAction.
            Actions.addAction(new GenericAction("RefreshEnrollment", false, false, this, refreshEnrollment));
        }
    }
}
