/*
 * Shows the calendar entries that fall on one day. show reads the date field name and the template
 * from the partner info and takes the day of the cursor's current item. It then lets the base list
 * display run while keepProcessingList accepts items on that same day. During the run, an item
 * whose type asks for date-area colours sets the cell style, which updateDayCellCssStyle later
 * copies over the caller's style.
 */
using Swaf;
using Alronia.Gui.AspNet;
using Swaf.BizObj;
using Swaf.Gui.AspNet2;
using Swaf.Container;
using Swaf.Gui;

namespace Calendars.Gui.AspNet
{
    public class GenEventCalendarItemDisplay : ComplexBizObjListDisplay, Calendars.Gui.AspNet.ICalendarItemDisplay, Swaf.Gui.IWidget
    {
        protected string m_cellStyle = "";
        protected System.DateTime m_firstDate;
        protected string m_dateField;

        public void updateDayCellCssStyle(ref string cellStyle) 
        {
            if (!Cmn.IsEmpty(m_cellStyle))
                cellStyle = m_cellStyle;
        }
        public void updateDayCellCssClass(ref string cellClass) { }

        public void show(Swaf.BizObj.IBizObj partnerInfo, Swaf.BizObj.IBizObjCursor listItem)
        {
            m_dateField = partnerInfo["dateField"].ToString();
            m_firstDate = (System.DateTime)listItem.currentElement[m_dateField];
            //simplifyed version of date
            m_firstDate = new System.DateTime(m_firstDate.Year, m_firstDate.Month, m_firstDate.Day);
            ReadOnlyTemplate = partnerInfo["readOnlyTemplate"].ToString();
            showBizObjs(null, listItem, false);
        }

        protected override bool keepProcessingList(HtmlBlockInfo info)
        {
            Swaf.BizObj.IBizObj bizObj = m_bizObjCursor.currentElement;
            System.DateTime curDate = (System.DateTime)bizObj[m_dateField];
            // The time of day is dropped so that, for example, 9:00 and 17:30 on the same date
            // compare as equal.
            curDate = new System.DateTime(curDate.Year, curDate.Month, curDate.Day);
            bool retVal = curDate.Equals(m_firstDate);
            //now setup the cell-style.

            if (retVal)
            {
                bool useTheColors = (bool)bizObj["type.useColorForDateArea"];
                if (useTheColors)
                    m_cellStyle = string.Format("background-color:{0}; color:{1}", bizObj["type.backColor"],bizObj["type.foreColor"]);
            }
            return retVal;
        }

    }
}
