/*
 * Renders a clickable page-number bar inside a div and turns a postback from one of its links back
 * into a current page. On load it registers itself with BPC as a pager widget. setupState then
 * restores the page saved under CP and applies the posted event argument when __EVENTTARGET is
 * this control's UniqueID. The owner later calls setupPagination with the totals, which saves the
 * page count under NP and the page under CP for the next request. Render writes one group of
 * GroupSize page links, plus previous and next group links when there is more than one group.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Swaf.Gui.AspNet2
{
    using System.IO;
    using System.Web.UI.HtmlControls;
    using System.Security.Policy;
    using Swaf;
    using System.Security.Permissions;

    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [Themeable(true)]
    public class BasicPaginationDisplay : UserControl, IPaginationDisplay, IWidget
    {
        /// <summary>
        /// Item count and page size come from setupPagination; zero items gives zero pages, and a
        /// page size of 0 or -1 gives one page (see calcTotal).
        /// </summary>
        protected int m_totalElements = 0;
        protected int m_elementsPerPage = 0;
        /// <summary>
        /// Zero-based current page; -1 marks it as not yet set, and setupState turns that into 0
        /// when no CP is saved.
        /// </summary>
        protected int m_currentPage = -1;
        protected int m_groupSize = 10;
        protected bool m_renderWhenOnlyOnePage = true;
        /// <summary>
        /// Written as-is before the page links and not exposed by any property; a null or empty
        /// value drops the prefix span.
        /// </summary>
        protected string m_prefixInfoHtml = "Pages: ";
        protected string m_prevGroupHtml = "Prev";
        protected string m_nextGroupHtml = "Next";
        /// <summary>
        /// Wrapped around each page number, so page 3 renders as &amp;nbsp[3] by default.
        /// </summary>
        protected string m_pagePrefixHtml = "&nbsp[";
        protected string m_pagePostfixHtml = "]";
        /// <summary>
        /// Followed by a space and the page count, and shown only when the group links are shown.
        /// </summary>
        protected string m_pageCountSummary = "Total Pages: ";
        protected string m_prefixClass = "";
        protected string m_groupingClass = "";
        protected string m_pagesClass = "";
        protected string m_currentPageClass = "";
        protected string m_summaryClass = "";

        [Category("Appearance")]
        public string PrefixClass
        {
            // Each appearance property reads and writes through getOffline and putOffline, with a
            // key spelled exactly as its backing field's name.
            get { return (string)getOffline("m_prefixClass"); }
            set { putOffline("m_prefixClass", value); }
        }

        [Category("Appearance")]
        public string GroupingClass
        {
            get { return (string)getOffline("m_groupingClass"); }
            set { putOffline("m_groupingClass", value); }
        }

        [Category("Appearance")]
        public string PagesClass
        {
            get { return (string)getOffline("m_pagesClass"); }
            set { putOffline("m_pagesClass", value); }
        }

        [Category("Appearance")]
        public string CurrentPageClass
        {
            get { return (string)getOffline("m_currentPageClass"); }
            set { putOffline("m_currentPageClass", value); }
        }

        [Category("Appearance")]
        public string SummaryClass
        {
            get { return (string)getOffline("m_summaryClass"); }
            set { putOffline("m_summaryClass", value); }
        }

        [Category("Appearance")]
        public string PrefixHtml
        {
            get { return (string)getOffline("m_pagePrefixHtml"); }
            set { putOffline("m_pagePrefixHtml", value); }
        }

        [Category("Appearance")]
        public string PostfixHtml
        {
            get { return (string)getOffline("m_pagePostfixHtml"); }
            set { putOffline("m_pagePostfixHtml", value); }
        }

        [Category("Appearance")]
        public string PrevGroupHtml
        {
            get { return (string)getOffline("m_prevGroupHtml"); }
            set { putOffline("m_prevGroupHtml", value); }
        }

        [Category("Appearance")]
        public string NextGroupHtml
        {
            get { return (string)getOffline("m_nextGroupHtml"); }
            set { putOffline("m_nextGroupHtml", value); }
        }

        [Category("Appearance")]
        public bool RenderWhenOnlyOnePage
        {
            get { return (bool)getOffline("m_renderWhenOnlyOnePage"); }
            set { putOffline("m_renderWhenOnlyOnePage", value); }
        }

        public BasicPaginationDisplay()
        {
        }

        public BasicPaginationDisplay(ActiveWidget widget) : base(widget)
        {
        }

        protected override void OnLoad(EventArgs e)
        {
            // m_createActiveOnLoad starts true, so registration happens unless a subclass clears
            // it before load.
            if (m_createActiveOnLoad == true)
            {
                WidgetOfflineState innerState = State;
                ActiveWidget wv = new ActiveWidget((IWidget)this, BPC, innerState);
                // CreatedFromPage is false only when the hosting page type is named
                // ajaxrequesthandler_aspx.
                wv.CreatedFromPage = this.Page.GetType().Name.CompareTo("ajaxrequesthandler_aspx") != 0;

                wv.State.BizProcWidgetType = BizProcWidgetType.pager;
                BPC.defineActiveWidget(wv);

                // Each property is read and assigned back, so its current value passes through
                // putOffline once the active widget is defined.
                this.PrefixClass = this.PrefixClass;
                this.GroupingClass = this.GroupingClass;
                this.PagesClass = this.PagesClass;
                this.CurrentPageClass = this.CurrentPageClass;
                this.SummaryClass = this.SummaryClass;
                this.PrefixHtml = this.PrefixHtml;
                this.PostfixHtml = this.PostfixHtml;
                this.PrevGroupHtml = this.PrevGroupHtml;
                this.NextGroupHtml = this.NextGroupHtml;
                this.RenderWhenOnlyOnePage = this.RenderWhenOnlyOnePage;
            }
            // Runs on every load, whether or not the widget was registered here.
            setupState();
            base.OnLoad(e);
        }

        protected void setupState()
        {
            // A saved CP wins over the field, and -1 becomes 0 only when nothing is saved; a
            // postback aimed at this control then overrides both.
            if ((State.State)["CP"] != null)
                m_currentPage = (int)(State.State)["CP"];
            else if (m_currentPage == -1)
                m_currentPage = 0;
            // genPostBack names this control's UniqueID as the target, so only this control's own
            // links reach setupCurrentPage.
            if (Page.Request.Form["__EVENTTARGET"] == this.UniqueID)
            {
                string info = Page.Request.Form["__EVENTARGUMENT"];
                setupCurrentPage(info);
            }
        }

        protected virtual void setupCurrentPage(string action)
        {
            int newPage = m_currentPage;
            // With GroupSize 10 and page 13, NG goes to page 20 and PG goes to page 0; the next
            // group is capped at the last page shown by setupPagination (saved under NP, since the
            // totals are set only after load).
            if (action == "NG")//next group
            {
                newPage = (calcGroup(m_currentPage) + 1) * m_groupSize;
                if ((State.State)["NP"] is int)
                    newPage = Math.Min(newPage, (int)(State.State)["NP"] - 1);
            }
            else if (action == "PG")//previous group
                newPage = (calcGroup(m_currentPage) - 1) * m_groupSize;
            else
                int.TryParse(action, out newPage);

            // A page number arrives zero-based, because genPostBack sends i - 1, and an argument
            // that fails to parse leaves TryParse's 0. Negative results, such as PG from the first
            // group giving -10, are clamped to 0.
            if (newPage < 0)
                newPage = 0;

            // The new page is pushed to the business process of the first parent id and saved
            // under CP, so the next load restores it.
            ActiveBizProc bp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
            bp.BizProc.CurrentPage = m_currentPage = newPage;
            State.State["CP"] = m_currentPage;
        }

        protected override void Render(HtmlTextWriter w)
        {
            renderIntoWriter(w);
        }

        protected virtual void renderIntoWriter(TextWriter w)
        {
            // Group links and the summary appear only when there are more pages than one group
            // holds, for example 11 pages with GroupSize 10.
            bool renderGroupFlipping = this.NumPages > GroupSize;
            w.Write("<div id='{0}' class='{1}'>",
                this.ClientID, this.CssClass);

            // With RenderWhenOnlyOnePage false and at most one page, only the empty div is
            // written.
            if (RenderWhenOnlyOnePage || NumPages > 1)
            {
                if (this.m_prefixInfoHtml != null && this.m_prefixInfoHtml != "")
                    w.Write("<span class=\"{0}\">{1}</span>",
                        this.PrefixClass, m_prefixInfoHtml);

                if (renderGroupFlipping)
                    w.Write("<span onclick=\"{0}\" class=\"{1} PrevGroup\">{2}</span>",
                        genPostBack("PG"), GroupingClass, PrevGroupHtml);

                // Shown numbers are one-based. With page 13 and GroupSize 10, grpStart is 11 and
                // the loop writes 11 to 20, stopping early at NumPages, and 14 gets
                // CurrentPageClass.
                int grpStart = calcGroup(m_currentPage) * GroupSize + 1;
                for (int i = grpStart; i < grpStart + GroupSize && i <= NumPages; i++)
                    w.Write("<span onclick=\"{0}\" class=\"{1}\">{2}{3}{4}</span>",
                        genPostBack((i - 1).ToString()),
                        i == (m_currentPage + 1) ? this.CurrentPageClass : PagesClass,
                        PrefixHtml, i, PostfixHtml);

                if (renderGroupFlipping)
                {
                    w.Write("<span style='cursor:pointer' onclick=\"{0}\" class=\"{1} NextGroup\">{2}</span>",
                        genPostBack("NG"), GroupingClass, NextGroupHtml);
                    w.Write("<span class=\"{0}\">{1} {2}</span>",
                        this.SummaryClass, m_pageCountSummary, this.NumPages);
                }
            }
            w.Write("</div>");
        }

        protected virtual string genPostBack(string pInfo)
        {
            StringBuilder text = new StringBuilder(100);
            // Builds the client call __doPostBack(UniqueID, info), which setupState matches on the
            // next request.
            text.Append("__doPostBack('").Append(this.UniqueID).Append("','").Append(pInfo).Append("')");
            return text.ToString();
        }

        public int GroupSize
        {
            set { m_groupSize = value; }
            get { return m_groupSize; }
        }

        protected int calcGroup(int pageNum)
        {
            // Zero-based group index: page 13 with GroupSize 10 is group 1, and page 9 is group 0.
            return pageNum == 0 ? 0 : pageNum / GroupSize;
        }

        protected int NumGroups { get { return calcTotal(NumPages, GroupSize); } }
        protected int NumPages { get { return calcTotal(m_totalElements, m_elementsPerPage); } }

        private int calcTotal(int totalItems, int itemsPer)
        {
            // Ceiling division: 25 items at 10 per page gives 2 with remainder 5, so 3 pages; a
            // per-page size of 0 or -1 puts everything on one page.
            if (itemsPer == -1 || itemsPer == 0)
                return 1;
            int totalPages = totalItems / itemsPer;
            if (totalItems % itemsPer != 0)
                totalPages++;
            return totalPages;
        }

        public void setupPagination(int totalElements, int elementsPerPage, int currentPage)
        {
            // Saving NP lets a later NG request cap its jump at the last page before the totals
            // are set again; the given page replaces the current one.
            m_totalElements = totalElements;
            m_elementsPerPage = elementsPerPage;
            (State.State)["NP"] = NumPages;
            (State.State)["CP"] = m_currentPage = currentPage;
        }

        public string WidgetId
        {
            // The widget id is the client id, the same id Render puts on the outer div.
            get { return this.ClientID; }
        }

        public BizProcWidgetType BizProcType
        {
            get { return m_procWidgetType; }
            set { m_procWidgetType = value; }
        }
        protected bool m_createActiveOnLoad = true;
        protected BizProcWidgetType m_procWidgetType = BizProcWidgetType.pager;
    }
}
