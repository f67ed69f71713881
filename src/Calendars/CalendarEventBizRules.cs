using System;
using Swaf;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;

namespace Calendars
{
    #region BizRules for Calendar Event Types
    
    public class CalendarEventBizRules : BaseBizRules
    {
        /// <summary>
        /// Matches image URLs of the form "/img/&lt;cacheName&gt;/&lt;scaling&gt;/&lt;imgName&gt;",
        /// with an optional leading slash and an optional trailing image extension kept out of
        /// imgName. For "/img/Main/MapPin/pin.png" the groups are cacheName "Main", scaling
        /// "MapPin" and imgName "pin.png".
        /// </summary>
        static private System.Text.RegularExpressions.Regex s_imgRegex
            = new System.Text.RegularExpressions.Regex(@"/?img/(?'cacheName'[^/]+)/" +
                @"(?'scaling'[^/]+)/(?'imgName'.*?)(.image)?$");

        #region Calendar Event Type BizRules

        /// <summary>
        /// Get all types of events for a given calendar.
        /// </summary>
        public IBizObjList getCalendarEventTypes(
            IApplication app,
            IRuleContext context,
            object calendarId)
        {
            //  check to see whether calendarId is correct.
            Guid calId = calendarId as Guid;

            //  if still not a valid Guid, see if they gave the name of the calendar
            if (calId == null && calendarId is String)
            {
                // A string id is taken as the unique title of an article in the CalEventTypes tree
                // and resolved to its Guid.
                IResults results = app.ruleMgr.simpleExecute(
                    "getArticleIdFromUniqueTitle", calendarId, "CalEventTypes");
                calId = results.CallResults as Guid;
            }

            //  if they still haven't provided a legit value, no data should be returned
            if (calId == null)
                return app.bizObjMgr.createList("CalendarEventType");

            //  put together a fleximap that will be passed to the default getArticles bizrule
            FlexiMap fields = new FlexiMap();
            // These keys tell the generic getArticles rule which tree to read and which biz object
            // type to build for each row.
            fields.put("objectTreeName", "CalEventTypes");
            fields.put("includeCalEType", true);
            fields.put("listDetailLevel", DetailLevel.fullDetails);
            fields.put("BizObjType", "CalendarEventType");

            //  Create the FilterSortOptions value
            IBizObj fltrSort = app.bizObjMgr.create("FilterSortOptions");
            // Event types are filtered to the resolved calendar only; the sort options keep their
            // defaults.
            IBizObj filter = ((IBizObjList)fltrSort.get("filterOptions")).insertNew();
            filter.put("field", "cal.calendarId");
            filter.put("criteria", "=");
            filter.put("value", calId);

            IResults results2 = context.RuleGroup.execute(context, "getArticles", fields, fltrSort);

            IBizObjList eventTypes = results2.CallResults as IBizObjList;

            //  Setup the the default map image url for each event type that doesn't
            //    have a mapImageName set...
            foreach (IBizObj eventType in eventTypes)
            {
                // Event types with no map image of their own point at default.png in the active
                // company's default media catalog, so every type gets a usable pin URL.
                if (!Cmn.IsEmpty(eventType.get("mapImageName")))
                    eventType.put("mapImageUrl", String.Format("/img/{0}/MapPin/{1}",
                        eventType.get("cacheName"), eventType.get("mapImageName")));
                else
                    eventType.put("mapImageUrl", String.Format("/img/{0}/MapPin/default.png",
                        ActiveCompany.get("settings.defaultMediaCatalogName")));
            }
            
            return eventTypes;
        }

        /// <summary>
        /// Updates a given calendar event type.
        /// </summary>
        public void updateCalendarEventType(
            IApplication app,
            IRuleContext context,
            IBizObj eventType)
        {
            // mapImageUrl is only the display form; the stored fields are mapImageName and
            // cacheName, so they are parsed back out when the URL was changed. A URL that doesn't
            // match the pattern leaves the stored fields as they were.
            if (eventType.isDirty("mapImageUrl"))
            {
                System.Text.RegularExpressions.Match m = s_imgRegex.Match((String)eventType.get("mapImageUrl"));
                if (m.Success)
                {
                    eventType.put("mapImageName", m.Groups["imgName"].Value);
                    eventType.put("cacheName", m.Groups["cacheName"].Value);
                }
            }

            //  Set up treeName in the biz objects, to be used later in DataActor 
            eventType.put("treeName", "CalEventTypes");

            //  Call the DataActor code...
            //  The DataActor code will generate an Name, if it's not been specified
            if (eventType.isNew)
                app.appData.put("DA.Calendar.AddCalendarEventType", eventType);
            else
                app.appData.put("DA.Calendar.UpdateCalendarEventType", eventType);

            //  Now update the base articles data
            context.RuleGroup.execute(context, "updateArticle", eventType);
        }

        /// <summary>
        /// Delete a given calendar event type.
        /// </summary>
        public void deleteCalendarEventType(
            IApplication app,
            IRuleContext context,
            Guid eventTypeId)
        {
            //  Call the DataActor code for deleting the calendar event type.
            //  This step is needed before calling deleteArticle so referential
            //    integrity of the data is kept above the data-access layer.
            FlexiMap args = new FlexiMap();
            args.put("id", eventTypeId);
            app.appData.put("DA.Calendar.DeleteCalendarEventType", args);

            //  Delete the corresponding parent articles data...
            context.RuleGroup.execute(context, "deleteArticle", eventTypeId);
        }
        #endregion Calendar Event Type BizRules

        #region Calendar Event BizRules

        /// <summary>
        /// Gets a list of all events, in a given range (small info), for the given calendar.
        /// The definition of 'in the given range' is:
        ///     cal.startTime < dates.lastDate 
        ///     and cal.endTime >= dates.firstDate
        /// </summary>
        public IBizObjList getCalendarEventsInRange(
            IApplication app,
            IRuleContext context,
            Object calendarId,
            FlexiMap dates)
        {
            // Both range rules share getCalEventsInRange and differ only in detail level.
            return getCalEventsInRange(app, context, DetailLevel.fullDetails,
                calendarId, dates);
        }

        /// <summary>
        /// Gets full details for a list of events, in a given range (medium info), for the given calendar.
        /// The definition of 'in the given range' is:
        ///     cal.startTime < dates.lastDate 
        ///     and cal.endTime >= dates.firstDate
        /// </summary>
        public IBizObjList getDetailedCalendarEventsInRange(
            IApplication app,
            IRuleContext context,
            object calendarId,
            FlexiMap dates)
        {
            return getCalEventsInRange(app, context, DetailLevel.fullDetails,
                calendarId, dates);
        }

        /// <summary>
        /// The filter is inclusive at both ends: an event counts when it starts on or before
        /// lastDate and ends on or after firstDate. An event that starts exactly on lastDate is
        /// included, unlike the strict "&lt;" in the summaries above. Locations are not loaded, and
        /// -1 is passed as maxElements.
        /// </summary>
        protected IBizObjList getCalEventsInRange(
            IApplication app,
            IRuleContext context,
            DetailLevel detail,
            Object calendarId,
            FlexiMap dates)
        {
            //  Create the FilterSortOptions value
            IBizObj filter = app.bizObjMgr.create("FilterSortOptions");
            // Both bounds are added as separate filterOptions entries, which getArticles is
            // expected to combine with AND.
            IBizObj filtOption = ((IBizObjList)filter.get("filterOptions")).insertNew();
            filtOption.put("field", "cal.startTime");
            filtOption.put("criteria", "<=");
            filtOption.put("value", dates.get("lastDate"));
            filtOption = ((IBizObjList)filter.get("filterOptions")).insertNew();
            filtOption.put("field", "cal.endTime");
            filtOption.put("criteria", ">=");
            filtOption.put("value", dates.get("firstDate"));
            
            //  Now execute the main getCalendarEvents function...
            IBizObjList calEvents = context.RuleGroup.execute(context, "getCalendarEvents",
                calendarId, filter, detail, false, -1).CallResults as IBizObjList;

            return calEvents;
        }

        /// <summary>
        /// Get calendar events in a given calendar.
        /// </summary>
        public IBizObjList getCalendarEvents(
            IApplication app,
            IRuleContext context,
            Object calendarId,
            IBizObj criteria,
            DetailLevel detail,
            bool includeLocations,
            int maxElements)
        {
            //  check to see whether calendarId is correct.
            Guid calId = calendarId as Guid;

            //  if still not a valid Guid, see if they gave the name of the calendar
            if (calId == null && calendarId is String)
            {
                // A string id is taken as the unique title of an article in the Calendars tree.
                IResults results = app.ruleMgr.simpleExecute(
                    "getArticleIdFromUniqueTitle", calendarId, "Calendars");
                calId = results.CallResults as Guid;
            }

            //  if they still haven't provided a legit value, no data should be returned
            if (calId == null)
                return app.bizObjMgr.createList("CalendarEvent");
            
            //  make sure they sent us a FilterSortOptions object...
            //  if not, we'll create one for defaults
            if (criteria == null)
                criteria = app.bizObjMgr.create("FilterSortOptions");
            
            //  Set up defaults for some of the field values (start/end time,
            //    calendar id selection).
            bool flag = false;
            IBizObjList filters = (IBizObjList)criteria.get("filterOptions");
            foreach (IBizObj filter in filters)
            {
                // Once a caller-supplied cal.calendarId filter is found it is kept as given, and
                // no second calendar filter is added below.
                if (!flag)
                    flag = ("cal.calendarId".CompareTo(filter.get("field")) == 0);

                //  if this is the cal.startTime criteria and value is 'today'
                //    then we need to substitute the current date
                if ("cal.startTime".CompareTo(filter.get("field")) == 0)
                {
                    DateTime now = DateTime.Now;
                    // The word "today" (any case) in a cal.startTime filter is replaced with local
                    // midnight of the current day. This assumes every cal.startTime filter value
                    // is non-null.
                    if (String.Compare(filter.get("value").ToString(), "today", true) == 0)
                        filter.put("value", new DateTime(now.Year, now.Month, now.Day));
                }
            }
            
            //  automatically add the calendar id to the list of fields to filter
            if (!flag)
            {
                IBizObj filter = ((IBizObjList)criteria.get("filterOptions")).insertNew();
                filter.put("field", "cal.calendarId");
                filter.put("criteria", "=");
                filter.put("value", calId);
            }
            
            //  Set up defaults for some of the sort fields
            flag = false;
            IBizObjList sorts = (IBizObjList)criteria.get("sortOptions");
            foreach (IBizObj sort in sorts)
                if (flag = ("cal.startTime".CompareTo(sort.get("field")) == 0))
                    break;
            if (!flag)
            {
                IBizObj sortOption = ((IBizObjList)criteria.get("sortOptions")).insertNew();
                sortOption.put("field", "cal.startTime");
            }
            
            //  put together a fleximap that will be passed to the default getArticles bizrule
            FlexiMap fields = new FlexiMap();
            fields.put("objectTreeName", "CalEvents");
            fields.put("BizObjType", "CalendarEvent");
            // The raw calendarId is passed through, not the resolved calId.
            fields.put("calendarId", calendarId);
            fields.put("criteria", criteria);
            fields.put("listDetailLevel", detail);
            fields.put("includeCalEvt", true);
            fields.put("maxElements", maxElements);
            if (includeLocations)
                fields.put("includeLocations", true);
            
            IResults results2 = context.RuleGroup.execute(context, "getArticles", fields, criteria);

            IBizObjList calendarEvents = results2.CallResults as IBizObjList;
            
            //  and pass it along to the controller...
            return calendarEvents;
        }

        /// <summary>
        /// Gets the full details of a given calendar event.
        /// </summary>
        public IBizObj getCalendarEventDetails(
            IApplication app,
            IRuleContext context,
            Guid eventId)
        {
            FlexiMap fields = new FlexiMap();
            fields.put("eventId", eventId);
            IBizObj calEvent =
                app.appData.get("DA.Calendar.GetCalendarEventDetails", fields) as IBizObj;

            // For events whose type allows enrollment, -1 in maxCapacity marks open enrollment. It
            // is shown as openEnrollment = true with capacity 0. Dirty flags are then cleared so
            // this display conversion is not seen as a user edit. updateCalendarEvent turns it
            // back into -1.
            if (calEvent is IBizObj && Cmn.IsTrue(calEvent.get("type.allowEnrollment")))
            {
                if ((int)calEvent.get("maxCapacity") == -1)
                {
                    calEvent.put("openEnrollment", true);
                    calEvent.put("maxCapacity", 0);
                    calEvent.clearDirtyFlags();
                }
                IBizObjList enrolled = app.appData.get("DA.Calendar.GetCalendarEventEnrolled", fields)
                    as IBizObjList;
                if (enrolled is IBizObjList)
                {
                    calEvent.put("enrolled", enrolled);
                    // currentEnrollment is the number of enrolled rows returned.
                    calEvent.put("currentEnrollment", enrolled.numElements);
                }
            }
            // An event loaded with a location id already has a stored address, so it is marked not
            // new and updateAddress will update it rather than insert it.
            if (calEvent is IBizObj && calEvent.get("location.id") != null)
                ((IBizObj)calEvent.get("location")).isNew = false;
            
            return calEvent;
        }

        /// <summary>
        /// Determines if the given user is enrolled in the given calendar event.
        /// </summary>
        public bool isUserEnrolledInEvent(IApplication app, IRuleContext context, Guid eventId, Guid userId)
        {
            FlexiMap fields = new FlexiMap();
            fields.put("eventId", eventId);
            fields.put("userId", userId);
            IBizObj enrollment =
                app.appData.get("DA.Calendar.GetIsUserEnrolled", fields) as IBizObj;

            // Any returned row means the user is enrolled.
            return (enrollment != null);
        }

        /// <summary>
        /// Updates a given calendar event.
        /// </summary>
        public void updateCalendarEvent(
            IApplication app,
            IRuleContext context,
            IBizObj calEvent)
        {
            //  Set up treeName in the biz objects, to be used later in DataActor 
            calEvent.put("treeName", "CalEvents");
            // Open enrollment is stored as a maxCapacity of -1, the reverse of what
            // getCalendarEventDetails does.
            if (Cmn.IsTrue(calEvent.get("type.allowEnrollment"))
                && Cmn.IsTrue(calEvent.get("openEnrollment")))
                calEvent.put("maxCapacity", -1);

            // New events, or events with no location yet, get a fresh location id and an address
            // marked new. This has to happen before the DataActor call, which stores the location
            // id with the event.
            if (calEvent.isNew || calEvent.get("location.id") == null)
            {
                ((IBizObj)calEvent.get("location")).isNew = true;
                calEvent.put("location.id", new Guid());
            }

            //  Now call the DataActor code...
            //  The DataActor code will generate an Name, if it's not been specified
            if (calEvent.isNew)
            {
                // The event row is written before updateAddress and updateArticle run.
                app.appData.put("DA.Calendar.AddCalendarEvent", calEvent);
            }
            else
            {
                app.appData.put("DA.Calendar.UpdateCalendarEvent", calEvent);
            }

            //  update the address info 
            context.RuleGroup.execute(context, "updateAddress", calEvent.get("location"));
            
            //  Update the parent articles data
            context.RuleGroup.execute(context, "updateArticle", calEvent);
        }

        /// <summary>
        /// Delete a given calendar event.
        /// </summary>
        public void deleteCalendarEvent(
            IApplication app,
            IRuleContext context,
            Guid calEventId)
        {
            //  Call the DataActor code for deleting the calendar event.
            //  This step is needed before calling deleteArticle so referential
            //    integrity of the data is kept above the data-access layer.
            FlexiMap args = new FlexiMap();
            args.put("id", calEventId);
            app.appData.put("DA.Calendar.DeleteCalendarEvent", args);

            //  Delete the corresponding parent articles data...
            context.RuleGroup.execute(context, "deleteArticle", calEventId);
        }
        #endregion Calendar Event BizRules

        #region Calendar BizRules
        /// <summary>
        /// Gets all calendars.
        /// </summary>
        public IBizObjList getCalendars(IApplication app, IRuleContext context)
        {
            FlexiMap fields = new FlexiMap();
            fields.put("objectTreeName", "Calendars");
            fields.put("listDetailLevel", DetailLevel.fullDetails);
            fields.put("includeCal", true);
            fields.put("BizObjType", "Calendar");

            IResults results = context.RuleGroup.execute(context, "getArticles", fields, null);

            return results.CallResults as IBizObjList;
        }

        /// <summary>
        /// Updates a given calendar.
        /// </summary>
        public void updateCalendar(
            IApplication app,
            IRuleContext context,
            IBizObj calendar)
        {
            //  Set up treeName in the biz objects, to be used later in DataActor 
            calendar.put("treeName", "Calendars");

            //  Now call the DataActor code...
            //  The DataActor code will generate an Name, if it's not been specified
            if (calendar.isNew)
                app.appData.put("DA.Calendar.AddCalendar", calendar);
            else
                app.appData.put("DA.Calendar.UpdateCalendar", calendar);

            //  Update the parent articles data
            IResults results = context.RuleGroup.execute(context, "updateArticle", calendar);
        }

        /// <summary>
        /// Delete a given calendar.
        /// </summary>
        public void deleteCalendar(
            IApplication app,
            IRuleContext context,
            Guid calendarId)
        {
            //  Call the DataActor code for deleting the calendar.
            //  This step is needed before calling deleteArticle so referential
            //    integrity of the data is kept above the data-access layer.
            FlexiMap args = new FlexiMap();
            // Other delete rules set this key with put; the indexer is used here for the same "id"
            // key.
            args["id"] = calendarId;
            app.appData.put("DA.Calendar.DeleteCalendar", args);

            //  Delete the corresponding parent articles data...
            IResults results = context.RuleGroup.execute(context, "deleteArticle", calendarId);
        }
        #endregion Calendar BizRules

        #region Calendar Application Function BizRules
        /// <summary>
        /// Retrieve calendar application function specifiers.  The result will
        /// define how to display the article in the context of the application function
        /// that is defined by the specifier.
        /// 
        /// Parameters:
        ///     specifierId --  the Id of the main specifier group
        /// 
        /// Result:
        ///     BizObjList of applicatoin specifiers.
        ///     </summary>
        public IBizObjList getCalendarAppFunctions(IApplication app, IRuleContext context, String specifierId)
        {
            // Every failure is rethrown wrapped in a BaseException. The message names
            // getArticleGroupAppFunctions, not this rule.
            try
            {
                FlexiMap params_0 = new FlexiMap();

                //  Set up arguments to the call
                if (specifierId == null)
                    specifierId = "CalendarAppFunctions";
                params_0.put("specifierId", specifierId);
                params_0.put("companyId", BaseBizRules.ActiveCompanyId);
                params_0.put("treeName", "Calendars");

                //  Get the menu structure.
                return (IBizObjList)(app.appData.get(
                    "DA.Calendar.GetCalAppFunctions", params_0));
            }
            catch (Exception error)
            {
                //  Wrap and re-throw the exception
                throw new Swaf.BaseException("Error executing getArticleGroupAppFunctions " +
                    "bizRule.", error);
            }
        }
        #endregion
        

        #region Company BizRules Extensions

        public void postExtendCalendarDeleteCompany(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            // Runs after a company is deleted and removes all calendar data for that company.
            app.appData.put("DA.Calendar.DeleteAllCompanyCalendarData", context);
        }
        #endregion

    }
    #endregion BizRules for Calendar Event Types
}
