/*
 * Shows several child controls as tabs, with only the selected tab's control placed in the output.
 * The selected index comes from a postback whose event target is this control, and it is kept in
 * ViewState under "SID" for later requests. generateTabs pairs each literal's HTML with the
 * following control, generates a template block per tab, and wires labels "tab0", "tab1" and so on
 * to post back their index. During rendering, getTabStyleClass is called once per tab in order.
 * RenderContents hides the whole control when no tab child is visible, and otherwise moves the
 * selected child into the "MainArea" panel. The layout comes from an embedded resource named by
 * ContentName.
 */
using System;
using System.Web.UI;
using System.IO;
using System.Web;
using System.Collections;
using Swaf;
using Swaf.Gui.AspNet2;
using System.Web.UI.WebControls;

namespace Alronia.Gui.AspNet
{
    #region DynamicTab class

    /// <summary>
    /// This class is responsible for managing multiple controls in one web-page which only one of which is visible at a time.
    /// </summary>
    [ParseChildren(false)]
    public class DynamicTab : Swaf.Gui.AspNet2.UserControl
    {
        protected IList m_tabedElements = new ArrayList();
        protected int m_selectedTab = 0;
        /// <summary>
        /// Advanced by each getTabStyleClass call and not reset here, so it assumes one call per
        /// tab per render, in tab order.
        /// </summary>
        protected int m_curProcessingTab = 0;
        protected string m_selectedTabStyleClass = "";
        protected string m_unselectedTabStyleClass = "";
        protected string m_templateName = "DynamicTab";

        protected class Tab
        {
            public string TabHtml;
            public Control TabChild;

            public Tab(string tabHtml, Control tabChild)
            {
                TabHtml = tabHtml;
                TabChild = tabChild;
            }
        }

        /// <summary>
        /// Example: with namespace Alronia.Gui.AspNet and the default template, the resource name
        /// is "Alronia.Gui.AspNet.DynamicTab.ascx".
        /// </summary>
        protected static string s_template = "{0}.{1}.ascx";

        public DynamicTab()
        {
        }

        public string SelectedTabClass
        {
            get { return m_selectedTabStyleClass; }
            set { m_selectedTabStyleClass = value; }
        }

        public string UnselectedTabClass
        {
            get { return m_unselectedTabStyleClass; }
            set { m_unselectedTabStyleClass = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            if (Page.Request.Form["__EVENTTARGET"] == UniqueID)
            {
                // The argument is the tab index posted by a tab label; a non-numeric value makes
                // int.Parse throw.
                m_selectedTab = int.Parse(Page.Request.Form["__EVENTARGUMENT"]);
                ViewState["SID"] = m_selectedTab;
            }
            else
            {
                if (ViewState.Count > 0)
                    m_selectedTab = (int)ViewState["SID"];
            }
            // TabSelected fires on every load. On a postback aimed at this control, it fires again
            // after LoadComplete, so handlers run twice on a tab click.
            Page.LoadComplete += new EventHandler(Page_LoadComplete);
            base.OnLoad(e);
            if (TabSelected != null)
                TabSelected(this, new EventArgs());
        }

        protected void Page_LoadComplete(object sender, EventArgs e)
        {
            if (Page.Request.Form["__EVENTTARGET"] == UniqueID && TabSelected != null)
                TabSelected(this, new EventArgs());
        }

        protected override TextReader Html
        {
            get { return new StreamReader(GetType().Assembly.GetManifestResourceStream(ContentName)); }
        }

        public override string ContentName
        {
            get
            {
                // Falls back to the type name only when Template has been set to null.
                return string.Format(s_template, GetType().Namespace, (m_templateName == null) ? GetType().Name : m_templateName);
            }
        }

        /// <summary>
        /// Specifies the name of the embedded template resource that holds the layout of the DynamicTab.
        /// </summary>
        public string Template
        {
            get { return m_templateName; }
            set { m_templateName = value; }
        }

        /// <summary>
        /// The child control of the currently selected tab.
        /// </summary>
        public Control SelectedControl
        {
            get
            {
                // The selected index must refer to a generated tab, or the list indexer throws.
                return ((Tab)m_tabedElements[m_selectedTab]).TabChild;
            }
        }

        public event EventHandler TabSelected;

        /// <summary>
        /// Builds a tab for each child control, using a preceding literal control as the tab's html,
        /// and wires the matching tab label to post back the selected tab index.
        /// </summary>
        public void generateTabs(HtmlBlockInfo info)
        {
            // A literal consumes the next control as its tab body; a trailing literal with no
            // control after it ends generation. A control without a preceding literal gets empty
            // tab HTML.
            int numTabs = Controls.Count;
            for (int i = 0; i < numTabs; i++)
            {
                string tabHtml = "";
                Control tabContainer = Controls[i];
                if (tabContainer is LiteralControl)
                {
                    tabHtml = ((LiteralControl)tabContainer).Text.Trim();
                    if ((++i) >= numTabs)
                        return;
                    tabContainer = Controls[i];
                }
                Tab t = new Tab(tabHtml, tabContainer);
                // Numbering continues from the tabs already collected, so the index matches both
                // the generated block name and the "tab" label id.
                int curTabId = m_tabedElements.Count;
                info.generateBlock(curTabId.ToString());
                m_tabedElements.Add(t);
                Label l = this.FindControl("tab" + curTabId) as Label;
                if (l != null)
                {
                    l.Attributes.Add("onclick", "__doPostBack('" + this.UniqueID + "', '" + curTabId + "')");
                    l.Text = t.TabHtml;
                }
            }
        }

        public string getTabStyleClass()
        {
            // Post-increment compares before advancing. Example: with tab 1 selected, the first
            // call returns the unselected class and the second returns the selected class.
            return (m_curProcessingTab++ == m_selectedTab) ? SelectedTabClass : UnselectedTabClass;
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            bool isInvisible = true;
            foreach (Tab tab in m_tabedElements)
                if (tab.TabChild.Visible)
                {
                    isInvisible = false;
                    break;
                }

            // Hidden when every tab's child is invisible, and nothing is rendered.
            if (isInvisible) {
                Visible = false;
            }
            else
            {
                createControls();
                // All content is contained within panels...
                Panel p1 = FindControl("MainArea") as Panel;
                Tab t = m_tabedElements[m_selectedTab] as Tab;

                if (p1 != null)
                    p1.Controls.Add(t.TabChild);
                base.RenderContents(output);
            }
        }
    }
    #endregion DynamicTab class
}
