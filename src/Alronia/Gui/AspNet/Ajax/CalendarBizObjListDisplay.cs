/*
 * Shows a business-object calendar as a Pelvoto ajax client control whose parent process, taken
 * from the first parent id in the widget state, must be a CalendarViewBizProc. Day clicks raise a
 * DateSelected event on that parent, and processAjaxEvent parses the date and calls selectDate.
 * While that select event is handled in flow, Render and getState produce nothing. Otherwise
 * getState sends the title, the body without its script blocks, and the collected script.
 */
using System;
using System.IO;
using System.Xml;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Text.RegularExpressions;

using Pelvoto;
using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.Container;
using Swaf.Gui.AspNet2;
using Swaf.Security;

namespace Alronia.Gui.AspNet.Ajax
{
    using Calendars.Gui;
    using Calendars.Gui.AspNet;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

    public class CalendarBizObjListDisplay : BizObjListCalendar, IAjaxClientControl, IWidget
    {
        protected bool m_isPartOfParentAjaxControl = false;
        private bool m_createActiveOnLoad = true;

        public CalendarBizObjListDisplay() : base() { }
        public CalendarBizObjListDisplay(ActiveWidget widget) : base(widget) { }

        public bool IsPartOfParentAjaxControl
        {
            get { return m_isPartOfParentAjaxControl; }
            set { m_isPartOfParentAjaxControl = value; }
        }

        /// <summary>
        /// On Pelvoto pages, or on PelvotoBasePage pages using ajax, the script is any OnDateClick
        /// text plus a triggerEvent call on the parent process's client object. That call carries
        /// this widget id and the ToShortDateString text, which processAjaxEvent parses back with
        /// DateTime.Parse. Other pages append the base handler instead.
        /// </summary>
        protected override string getCellClickEventHandler(DateTime date)
        {
            string res = date.ToShortDateString();
            string onDateClickEvent = "";
            if (!Cmn.IsEmpty(OnDateClick))
                onDateClickEvent += OnDateClick;

            if (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax))
            {
                ActiveBizProc parentBizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
                onDateClickEvent += string.Format("{0}BizProc.triggerEvent('{1}','DateSelected','{2}');"
                    , parentBizProc.BizProc.Id, WidgetId, res);
            }
            else
                onDateClickEvent += base.getCellClickEventHandler(date);
            return onDateClickEvent;
        }
        protected CalendarViewBizProc CalProc
        {
            get
            {
                string pId = null;
                ActiveBizProc parentBizProc = null;
                if (State.ParentBizProcIds != null && State.ParentBizProcIds.Count > 0)
                    pId = State.ParentBizProcIds[0];
                if (pId != null)
                    parentBizProc = BPC.getActiveBizProc(pId);
                // Throws BaseException when there is no parent id or no process for it; the as
                // cast yields null when the parent is not a CalendarViewBizProc.
                if (parentBizProc == null)
                    throw new BaseException(string.Format("Cannot find parent bizproc for bizObjListDisplay {0} using parent id of {1}"
                        , WidgetId, pId));
                return parentBizProc.BizProc as CalendarViewBizProc;
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            CalendarViewBizProc calBp = CalProc;
            // Output is wrapped in a pair of comments holding ClientID, the same marker pair that
            // ComplexBizObjListDisplay.getState searches page html for.
            if (!calBp.IsSelectEvent || !IsInFlow)
            {
                writer.Write("<!--{0}-->", ClientID);
                base.Render(writer);
                writer.Write("<!--{0}-->", ClientID);
            }
        }

        public bool CreateOnLoad
        {
            set { m_createActiveOnLoad = value; }
        }

        public void setState(XmlElement clientState)
        {
        }

        public void getState(XmlElement clientState, string pageHtml)
        {
            CalendarViewBizProc calBp = CalProc;
            if (pageHtml!=null && (!calBp.IsSelectEvent || !IsInFlow))
            {
                StringWriter sw = new StringWriter();
                // m_writer is swapped in before ViewBody is read, and whatever reaches sw during
                // that read is appended after the returned text. sw is emptied before ViewTitle is
                // read the same way.
                m_writer = new HtmlTextWriter(sw);
                StringBuilder js = new StringBuilder();
                string bodyWithScript = ViewBody + sw;
                StringBuilder bodyNoScipt = new StringBuilder();
                // Each script element's inner text moves to js while the rest keeps its order, so
                // "a<script>f();</script>b" gives body "ab" and script "f();" followed by this
                // widget's setup call.
                Regex rx = new Regex(@"<script.*?>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                MatchCollection matches = rx.Matches(bodyWithScript);
                int pos = 0;
                foreach (Match match in matches)
                {
                    bodyNoScipt.Append(bodyWithScript.Substring(pos, match.Index - pos));
                    js.Append(match.Groups[1].Value);
                    pos = match.Index + match.Length;
                }
                bodyNoScipt.Append(bodyWithScript.Substring(pos));
                js.AppendFormat("\r\nsetup{0}Blocks();", WidgetId);
                sw.GetStringBuilder().Length = 0;
                clientState.SetAttribute("title", ViewTitle + sw);
                clientState.SetAttribute("body", bodyNoScipt.ToString());
                clientState.SetAttribute("script", js.ToString());
            }
        }

        public void processAjaxEvent(XmlElement eventInfo)
        {
            string evt = eventInfo.GetAttribute("event");

            CalendarViewBizProc calBp = CalProc;
            DateTime value = DateTime.Parse(eventInfo.GetAttribute("value"));
            // The event name is not checked. IsSelectEvent is set before selectDate so that Render
            // and getState, when in flow, skip output for this selection.
            calBp.IsSelectEvent = true;
            calBp.selectDate(value);
        }

        public bool NeedToGenerateHtmlWithServerControls
        {
            get { return true; }
        }
    }
}
