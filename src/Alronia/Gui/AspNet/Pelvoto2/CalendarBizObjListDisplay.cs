/*
 * A calendar of business objects that works with Pelvoto AJAX pages. On such pages, a cell click
 * calls triggerEvent on the parent bizproc's client object, and the rendered calendar is bracketed
 * by ClientID comment markers and followed by a script that registers a ClientControl. On other
 * pages it uses the base calendar's behaviour. An AJAX date event sets IsSelectEvent on the
 * CalendarViewBizProc and selects the date. While that flag is set and the widget IsInFlow, Render
 * and getState produce no output.
 */
using System;
using System.Xml;
using System.Text;
using System.Web.UI;
using Swaf;
using Calendars.Gui;
using Calendars.Gui.AspNet;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Container;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	public class CalendarBizObjListDisplay : BizObjListCalendar, IPelvotoClientControl
	{
        protected override string getCellClickEventHandler(DateTime date)
        {
            string tmp = date.ToShortDateString();
            string eventString = "";

            // OnDateClick script runs before the bizproc trigger or base handler, in the same
            // string.
            if (!Cmn.IsEmpty(OnDateClick))
            {
                eventString += OnDateClick;
            }

            if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax)) 
            {
                ActiveBizProc parentBP = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                
                // Produces, for bizproc "cal" and widget "w1",
                // "calBizProc.triggerEvent('w1','DateSelected','<short date>');". The date is in
                // the server culture's short format.
                eventString += (parentBP.BizProc.Id + "BizProc.triggerEvent(" + "'" + WidgetId + "'" + ",'" + "DateSelected" + "','" + tmp + "');");
            }
            else 
            {
                eventString += base.getCellClickEventHandler(date);
            }

            return eventString;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax)) 
            {
                // Keyed by this type and "Global", so the block is added once per page however
                // many calendars there are.
                Page.ClientScript.RegisterClientScriptBlock(GetType(),"Global",s_globalScript, true);
            }
        }
        /// <summary>
        /// {0} is the ClientID and {1} the parent bizproc id, filled by Render.
        /// </summary>
        protected static string s_setupScript =
@"
<script>
var cc = new ClientControl(document.getElementById('{0}'), setCalendarState, getCalendarState);
cc.id = '{0}';
{1}BizProc.addClientControl(cc);
</script>
";
        protected static string s_globalScript =
@"
function getCalendarState(stateEl)
{
}
";
		public CalendarBizObjListDisplay()
		{

		}

        public CalendarBizObjListDisplay(ActiveWidget widget)
            : base (widget)
        {

        }

        /// <summary>
        /// Uses the first parent bizproc id. Throws BaseException when there is none or it cannot
        /// be found. Returns null when the bizproc is not a CalendarViewBizProc.
        /// </summary>
        protected CalendarViewBizProc CalProc
        {
            get
            {
                string bizProcId = null;
                ActiveBizProc parentBP = null;
                if (State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
                {
                    bizProcId = State.ParentBizProcIds[0];
                }

                if (bizProcId != null)
                {
                    parentBP = BPC.getActiveBizProc(bizProcId);
                }

                if (parentBP == null)
                {
                    throw new BaseException("Cannot find parent bizproc for bizObjListDisplay " + WidgetId 
                        + " using parent id of " + bizProcId);
                }

                return parentBP.BizProc as CalendarViewBizProc;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            CalendarViewBizProc calViewBP = CalProc;
            // Rendering nothing here leaves the page output to whatever handles the date
            // selection.
            if (calViewBP.IsSelectEvent && IsInFlow)
            {
                return;
            }

            bool isUsingAjax = Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax);
            if (isUsingAjax)
            {
                // The same marker before and after brackets this control's HTML within the page.
                writer.Write("<!--{0}-->", ClientID);
            }
            base.Render(writer);
            if (isUsingAjax)
            {
                writer.Write(s_setupScript, ClientID, calViewBP.Id);
                writer.Write("<!--{0}-->", ClientID);
            }
        }

        #region IPelvotoClientControl Members


        public bool CreateOnLoad
        {
            set 
            {
                m_createActiveOnLoad = value;
            }
        }
        
        private bool m_createActiveOnLoad = true;

        public void setState(XmlElement clientState)
        {

        }

        /// <summary>
        /// Sends the view body with its script elements removed, the scripts' code joined into one
        /// string plus a setup{WidgetId}Blocks() call, and the title, as attributes on clientState.
        /// </summary>
        public void getState(XmlElement clientState, string pageHtml)
        {
            CalendarViewBizProc calViewBP = CalProc;

            if (pageHtml == null) 
            {
                return;
            }

            if (calViewBP.IsSelectEvent && IsInFlow)
            {
                return;
            }

            System.IO.StringWriter sw = new System.IO.StringWriter();
            // Output written through m_writer while ViewBody and ViewTitle are read lands in sw.
            m_writer = new HtmlTextWriter(sw);

            StringBuilder sb = new StringBuilder();
            string viewStr = ViewBody + sw;
            StringBuilder updatedViewStr = new StringBuilder();

            // The lazy match with Singleline takes each script element on its own, even across
            // line breaks. For example, "a<script>x()</script>b" gives body "ab" and script "x()".
            System.Text.RegularExpressions.Regex regx = new System.Text.RegularExpressions.Regex("<script.*?>(.*?)</script>", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            System.Text.RegularExpressions.MatchCollection matches = regx.Matches(viewStr);

            int curStrIdx = 0;
            foreach(System.Text.RegularExpressions.Match match in matches) 
            {
                updatedViewStr.Append(viewStr.Substring(curStrIdx, match.Index - curStrIdx));
                sb.Append(match.Groups[1].Value);
                curStrIdx = match.Index + match.Length;
            }
            updatedViewStr.Append(viewStr.Substring(curStrIdx));

            sb.AppendFormat("\r\nsetup{0}Blocks();", WidgetId);
            // Clears sw so the title gets only what was written while ViewTitle was read.
            sw.GetStringBuilder().Length = 0;
            clientState.SetAttribute("title", ViewTitle + sw);
            clientState.SetAttribute("body", updatedViewStr.ToString());
            clientState.SetAttribute("script", sb.ToString());
        }

        public void processAjaxEvent(XmlElement eventInfo)
        {
            string eventType = eventInfo.GetAttribute("event");

            CalendarViewBizProc calViewBP = CalProc;

            // DateTime.Parse throws on a value it cannot read. The flag is set before selectDate
            // so the later render and getState skip this widget.
            DateTime date = DateTime.Parse(eventInfo.GetAttribute("value"));
            calViewBP.IsSelectEvent = true;
            calViewBP.selectDate(date);
        }

        public bool NeedToGenerateHtmlWithServerControls
        {
            get { return true; }
        }

        #endregion
	}
}
