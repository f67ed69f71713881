/*
 * Turns calendar events into menu entries. setupMenuItem fetches events through the
 * getCalendarEvents rule, using the calendar id, the filter and sort lists and the maximum count
 * set on this item. It then adds one child menu item per event, in the order the rule returns
 * them. Each child links to the article page named by the event's uniqueId and shows the event
 * title. If a template is set, the text is instead resolved from that template against the event's
 * fields.
 */
using Alronia.Gui.AspNet;
using System;
using Swaf.Gui.AspNet2;
using Swaf.Container;
using Swaf;
using Swaf.BizObj;
using System.Collections.Generic;
using System.Xml.Serialization;
using Alronia;
using Swaf.BizRule;
using System.Web.UI;
using Swaf.Gui;
using Articles.Gui.AspNet;

namespace Calendars.Gui.AspNet
{
    /// <summary>
    /// A simple <see cref="Menu">menu</see> based on a list of calendar events.
    /// </summary>
    [Serializable]
    public class CalEventsMenuItem : Alronia.Gui.AspNet.MenuItem
    {
        /// <include file="xmldocdefs.xml" path="XmlDocumentation/CalendarId/*" />
        protected string m_calId;
        public string CalendarId { get { return m_calId; } set { m_calId = value; } }

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/ApiDoc/MaxElements/*" />
        protected int m_maxElements = -1;
        /// <summary>
        /// Defaults to -1 and is passed unchanged to the getCalendarEvents rule as its last
        /// argument.
        /// </summary>
        public int MaxElements { get { return m_maxElements; } set { m_maxElements = value; } }

        /// <summary>
        /// The resource template used to layout the event item
        /// </summary>
        protected string m_itemTemplate = null;
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string Template { get { return m_itemTemplate; } set { m_itemTemplate = value; } }

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/ArticleFilterAndSort/*" />
        protected List<FilterOption> m_filters = new List<FilterOption>();
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<FilterOption> Filter { get { return m_filters; } }

        /// <include file="xmldocdefs.xml" path="XmlDocumentation/ArticleFilterAndSort/*" />
        protected List<SortOption> m_orderBy = new List<SortOption>();
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<SortOption> Sort { get { return m_orderBy; } }

        /// <summary>
        /// Sets up the <see cref="IBasicMenuItem">menu item</see> for this <see cref="Menu">menu</see>.
        /// </summary>
        /// <param name="parent">The parent of this menu item.</param>
        public override void setupMenuItem(IMenu parent)
        {
            m_items = new List<IBasicMenuItem>();
            // One wrapper serves every event. Its InnerElement is pointed at the current event
            // just before the template is resolved, so template fields read that event's values.
            NameAddressSupportDictionaryWrapper dictTemplateWrapper = new NameAddressSupportDictionaryWrapper(null);

            IBizObjList eventList = getEvents();
            foreach (IBizObj evnt in eventList)
            {
                // The link is built from uniqueId; for example, an event with uniqueId 42 links to
                // /articles/42.aspx.
                Alronia.Gui.AspNet.MenuItem item = new Alronia.Gui.AspNet.MenuItem((string)evnt["title"], String.Format("/articles/{0}.aspx", evnt["uniqueId"]));
                if ( !Cmn.IsEmpty( Template ) )
                {
                    dictTemplateWrapper.InnerElement = evnt;
                    item.Text = Application.currentApp.resMgr.resolve(Template, dictTemplateWrapper);
                }
                Items.Add(item);
            }
        }

        protected IBizObjList getEvents()
        {
            // Filter and Sort are merged into one filter/sort option, and the rule is asked only
            // for basicDetails.
            IResults results = Application.currentApp.ruleMgr.execute("getCalendarEvents", CalendarId, FilterSortOption.createFilterSortOption(Filter, Sort), DetailLevel.basicDetails, false, MaxElements );
            return results.CallResults as IBizObjList;
        }
    }
}
