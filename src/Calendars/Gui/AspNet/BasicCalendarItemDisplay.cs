/*
 * Shows only the calendar items that fall on the same day as the first item in the cursor, using a
 * date field and a read-only template named by partner info. Other items end the list.
 */
using System;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Calendars.Gui.AspNet
{
    public class BasicCalendarItemDisplay : ComplexBizObjListDisplay, ICalendarItemDisplay, IWidget
    {
        public void updateDayCellCssStyle ( ref string cellStyle ) { }
        public void updateDayCellCssClass ( ref string cellClass ) { }
        public void show ( IBizObj partnerInfo, IBizObjCursor listItem )
        {
            m_dateField = partnerInfo [ "dateField" ].ToString ();
            m_firstDate = ( DateTime ) listItem.currentElement [ m_dateField ];
            // The time part is dropped, so items at 09:30 and 17:00 on the same day compare equal
            // in keepProcessingList.
            m_firstDate = new DateTime ( m_firstDate.Year, m_firstDate.Month, m_firstDate.Day );
            ReadOnlyTemplate = partnerInfo [ "readOnlyTemplate" ].ToString ();
            showBizObjs ( null, listItem, false );
        }
        protected override bool keepProcessingList ( HtmlBlockInfo info )
        {
            DateTime dt = ( DateTime ) m_bizObjCursor.currentElement [ m_dateField ];
            dt = new DateTime ( dt.Year, dt.Month, dt.Day );
            return dt.Equals ( m_firstDate );
        }
        protected DateTime m_firstDate;
        protected string m_dateField;
    }
}
