/*
 * Drives the calendar list widgets attached to this process. Widgets with IsInFlow set form one
 * chained run: navigation moves them together, and showData lays them end to end and fetches
 * partner events once for their combined range. The others are set through selectDate and
 * SwitchFixed and get their own fetch. The template comes from application data keyed by the
 * calendarTemplate setting, and each view's partners name the rules that supply events.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

using Swaf;
using Articles;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Swaf.Gui;
using Calendars;
using Calendars.Gui;
using Swaf.BGuid;

namespace Calendars.Gui
{
	public class CalendarViewBizProc : BaseBusinessProcess
	{

		public CalendarViewBizProc(ActiveBizProc procState) : base(procState)
		{
			// Runs once per process state: the bool flag makes later constructions skip this. A
			// parseable startDate becomes the selected date of every in-flow widget, and an
			// unparseable one still sets the flag.
			if( !(State.State["setupStartDate"] is bool) )
			{
				State.State["setupStartDate"] = true;
				string str = State.State["startDate"] as string;
				if( str != null )
				{
					DateTime dt;
					if( DateTime.TryParse(str, out dt) )
					{
						List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
						foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
						{
							if( calendarDisplay.IsInFlow ) calendarDisplay.SelectedDate = dt;
						}
					}
				}
			}
		}

		protected IBizObjListCalendarDisplay[] m_calendarDisplays;
		/// <summary>
		/// View used for the shared fetch when no in-flow widget supplies its own CalendarFormat.
		/// </summary>
		protected CalendarView m_currentView = CalendarView.Month;
		protected IBizObjList m_baseCalData = null;
		/// <summary>
		/// Set by selectDate and showData; when it is null, both methods stop early.
		/// </summary>
		protected IBizObj m_calTemplate;

		protected bool m_mySelectEvent = false;
		public bool IsSelectEvent { get { return m_mySelectEvent; } set { m_mySelectEvent = value; } }
		/// <summary>
		/// Only widgets outside the flow take the date, and nothing changes when the template
		/// lookup fails.
		/// </summary>
		public void selectDate(DateTime dateSelected)
		{
			string templateNickname = m_procState["calendarTemplate"] as string;
			m_calTemplate = this.App.appData["Calendars." + templateNickname] as IBizObj;
			if( m_calTemplate == null ) return;

			List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				if( !calendarDisplay.IsInFlow ) calendarDisplay.SelectedDate = dateSelected;
			}
		}


		protected override void setupRuleNames()
		{
		}

		public override Privileges CurrentEditPrivilege
		{
			get
			{
				object bizObjKey = this.CurrentBizObjKeyValue;
				// Looked up as AppFunctions.<current key>; with no current object the result is
				// None.
				if( bizObjKey != null ) return this.CurrentPrincipal.getPrivilege("AppFunctions." + bizObjKey);
				else return Privileges.None;
			}
		}

		/// <summary>
		/// Only in-flow widgets step, here and in movePrev; the others keep their dates.
		/// </summary>
		protected void moveNext()
		{
			List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				if( calendarDisplay.IsInFlow ) calendarDisplay.moveNext();
			}
		}
		protected void movePrev()
		{
			List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				if( calendarDisplay.IsInFlow ) calendarDisplay.movePrev();
			}
		}
		/// <summary>
		/// Unlike the move actions, this resets FromDate on every widget, in flow or not.
		/// </summary>
		protected void moveToday()
		{
			List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				calendarDisplay.FromDate = DateTime.Now;
			}
		}
		protected void updatePartnerData()
		{
		}

		protected void addItem( object itemType )
		{
		}

		/// <summary>
		/// Marks the option as current on the action, then parses it ignoring case, so "week" maps
		/// to CalendarView.Week; only widgets outside the flow change format.
		/// </summary>
		protected void switchFixedView(object viewName)
		{
			GenericAction act = Actions["SwitchFixed"] as GenericAction;
			act.CurrentParameterOption = viewName;
			CalendarView viewType = (CalendarView) Enum.Parse(typeof(CalendarView), viewName.ToString(), true);
			List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				if( !calendarDisplay.IsInFlow ) calendarDisplay.setCalendarFormat(viewType);
			}
		}

		protected override void setupActions()
		{
			m_actions.addAction(new GenericAction("MoveNext", true, new ActionTrigger(this.moveNext), this));
			m_actions.addAction(new GenericAction("MovePrev", true, new ActionTrigger(this.movePrev), this));
			m_actions.addAction(new GenericAction("MoveToday", true, new ActionTrigger(this.moveToday), this));
			m_actions.addAction(new GenericAction("Update", true, new ActionTrigger(this.updatePartnerData), this));
			m_actions.addAction(new GenericAction("AddItem", true, false, new ActionParamTrigger(this.addItem)));
			// Offers Day, Week and Month, with Week shown as current until switchFixedView changes
			// it.
			GenericAction switchFixedViewAction = new GenericAction("SwitchFixed", true, false, new ActionParamTrigger(switchFixedView),
				new GenericActionParam("Day"),
				new GenericActionParam("Week"),
				new GenericActionParam("Month"));
			switchFixedViewAction.ShortName = "Calendar:";
			switchFixedViewAction.CurrentParameterOption = "Week";
			m_actions.addAction(switchFixedViewAction);
		}

		public override void updateActionState()
		{
		}

		/// <summary>
		/// Clears every widget, then loads events in two passes: one shared query for the in-flow
		/// widgets, then one query for each other widget.
		/// </summary>
		public override void showData(Swaf.Gui.ForceLevel level)
		{
			string templateNickname = m_procState["calendarTemplate"] as string;
			m_calTemplate = this.App.appData["Calendars." + templateNickname] as IBizObj;
			if( m_calTemplate == null ) return;

			CalendarView activeViewType = m_currentView;
			FlexiMap ruleParams = new FlexiMap();
			// The bounds start inverted, so the first range seen replaces both.
			DateTime minDate = DateTime.MaxValue;
			DateTime maxDate = DateTime.MinValue;
			List<IBizObjListCalendarDisplay> calendarWidgets = getListDisplays();
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				calendarDisplay.clearCalData();
				if( calendarDisplay.IsInFlow )
				{
					// The last in-flow widget's format becomes the view for the shared fetch.
					activeViewType = calendarDisplay.CalendarFormat;
					// Chains the run: each widget after the first starts the day after the latest
					// end so far, so if the first ends 31 March, the next starts 1 April.
					if( maxDate != DateTime.MinValue ) calendarDisplay.FromDate = maxDate + new TimeSpan(1, 0, 0, 0);
					DateTime[] range = calendarDisplay.calcRange();
					if( range[0] < minDate ) minDate = range[0];
					if( range[1] > maxDate ) maxDate = range[1];
				}
			}

			// If no views.<format> template exists, the in-flow widgets stay empty.
			IBizObj viewTemplate = this.m_calTemplate["views." + activeViewType] as IBizObj;
			if( viewTemplate != null )
			{
				ruleParams["firstDate"] = minDate;
				// The day after the range end is passed, e.g. a range ending 31 March sends 1
				// April.
				ruleParams["lastDate"] = maxDate + new TimeSpan(1, 0, 0, 0);
				foreach( IBizObj partnerObj in viewTemplate["partners"] as IBizObjList )
				{
					IBizObjList partnerEvents = null;
					// A partner with an empty rule name supplies no events.
					string partnerRuleName = partnerObj["getBizRule"].ToString();
					if( partnerRuleName != null && partnerRuleName != "" )
					{
						// Each rule gets the process's pid and the firstDate/lastDate map.
						partnerEvents = this.App.ruleMgr.execute(partnerRuleName, m_procState["pid"], ruleParams).CallResults as IBizObjList;
					}

					if( partnerEvents != null )
					{
						foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
						{
							// Only in-flow widgets whose format matches the active view receive
							// the events.
							if( calendarDisplay.CalendarFormat == activeViewType && calendarDisplay.IsInFlow ) calendarDisplay.addBizObjList(viewTemplate, partnerObj, partnerEvents);
						}
					}
				}
			}

			// Second pass: each widget outside the flow uses its own format's template and its own
			// range.
			foreach( IBizObjListCalendarDisplay calendarDisplay in calendarWidgets )
			{
				if( !calendarDisplay.IsInFlow )
				{
					viewTemplate = this.m_calTemplate["views." + calendarDisplay.CalendarFormat] as IBizObj;
					if( viewTemplate != null )
					{
						DateTime[] range = calendarDisplay.calcRange();
						ruleParams["firstDate"] = range[0];
						ruleParams["lastDate"] = range[1] + new TimeSpan(1, 0, 0, 0);
						foreach( IBizObj partnerObj in viewTemplate["partners"] as IBizObjList )
						{
							IBizObjList partnerEvents = null;
							string partnerRuleName = partnerObj["getBizRule"].ToString();
							if( partnerRuleName != null && partnerRuleName != "" )
							{
								partnerEvents = this.App.ruleMgr.execute(partnerRuleName, m_procState["pid"], ruleParams).CallResults as IBizObjList;
							}

							if( partnerEvents != null )
							{
								calendarDisplay.addBizObjList(viewTemplate, partnerObj, partnerEvents);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Rebuilt on every call from the page's offline widget states: ids with no stored state
		/// are skipped, and a list widget is taken when one of its parent ids equals this process's
		/// id.
		/// </summary>
		public List<IBizObjListCalendarDisplay> getListDisplays()
		{
			List<IBizObjListCalendarDisplay> ret = new List<IBizObjListCalendarDisplay>();
			List<string> offlineIds = m_procState.OfflineWidgetKeys;
			WidgetOfflineState offlineState = null;
			foreach( string offlineWidgetId in offlineIds )
			{
				if( m_procState.BPC.PageState.WidgetStates.TryGetValue(offlineWidgetId, out offlineState) )
				{
					foreach( string widgetParentId in offlineState.ParentBizProcIds )
					{
						if( offlineState.BizProcWidgetType == BizProcWidgetType.list
							&& m_procState.OfflineState.Id.CompareTo(widgetParentId) == 0 )
						{
								ret.Add(m_procState.BPC.getActiveWidget(offlineState.Id).Widget as IBizObjListCalendarDisplay);
						}
					}

				}
			}

			return ret;
		}

		public event BPException BizProcException;
	}
}
