/*
 * Renders a page selector that shows the first page, the last page when there is more than one,
 * and a window of up to GroupSize middle pages around the current one. Ellipsis spans mark skipped
 * ranges. Clickable entries post back with the zero-based page index, while the current page is a
 * plain span. Previous and next links appear only when there are more pages than GroupSize.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Swaf.Gui;

namespace Alronia.Gui.AspNet
{
	//---------------------------------------------------------------------
	public class DiggPaginationDisplay : Swaf.Gui.AspNet2.BasicPaginationDisplay
	{
	    //---------------------------------------------------------------------
		protected override void Render(HtmlTextWriter w)
		{
			bool nextPrevGroupTags = NumPages > GroupSize;
			
		    w.Write("<div>");
			if (m_prefixInfoHtml != null && m_prefixInfoHtml != "")
				w.Write("<span class=\"{0}\">{1}</span>", m_prefixClass, m_prefixInfoHtml);
				
            // Displayed numbers are one-based, while m_currentPage and postback arguments are
            // zero-based.
            int currentPageNum = m_currentPage + 1;

            // This clamp happens after nextPrevGroupTags is computed, so that flag uses the
            // unclamped GroupSize.
            if (GroupSize < 1) GroupSize = 1;
            int halfGroup = GroupSize / 2;
            string seperator = string.Format("<span class=\"{0}\">...</span>",  m_pagesClass);

            if( nextPrevGroupTags )
                if( currentPageNum - 1 > 0 )
					w.Write(string.Format("<span onclick=\"{0}\" class=\"{1}\">{2}</span>", 
                                          genPostBack((m_currentPage-1).ToString()), m_groupingClass, m_prevGroupHtml));
                else
                    w.Write(string.Format("<span class=\"disabled\">{0}</span>", m_prevGroupHtml));
            

            if (currentPageNum == 1)
				w.Write(string.Format("<span class=\"{0}\">{1}</span>", m_currentPageClass, 1));
            else
            {
                string sep = "";
                // An ellipsis follows page 1 when the window would start after page 2.
                if (currentPageNum - halfGroup > 2)
					sep = seperator;

				w.Write(string.Format("<span onclick=\"{0}\" class=\"{1}\">{2}</span>{3}", 
                                      genPostBack((0).ToString()), m_pagesClass, 1, sep));

            }

            // Example: 20 pages, GroupSize 5, current page 10 gives halfGroup 2 and a window of 8
            // to 12. On page 19 the start is moved to 15 (20 - 5), and on page 2 it is raised to
            // 2.
            int i = currentPageNum - halfGroup;
            if (currentPageNum > NumPages - GroupSize)
                i = NumPages - GroupSize;

            if (i <= 1)
                i = 2;

            int counter = 0;
            // The loop stops before the last page because that page is written separately below.
            for (int j = i; counter < GroupSize && j <= NumPages - 1; j++)
            {
                if (j == currentPageNum)
					w.Write(string.Format("<span class=\"{0}\">{1}</span>",m_currentPageClass, j));
                else
					w.Write(string.Format("<span onclick=\"{0}\" class=\"{1}\">{2}</span>", 
                                          genPostBack((j-1).ToString()), m_pagesClass, j));

                counter++;
            }

            if (NumPages > 1)
                if (currentPageNum == NumPages)
					w.Write(string.Format("<span class=\"{0}\">{1}</span>",m_currentPageClass, NumPages));
                else
                {
                    string sep = "";
                    // In the 20-page example, 8 + 5 = 13 <= 18, so an ellipsis precedes page 20.
                    if (i + GroupSize <= NumPages - 2)
						sep = seperator;
					
					w.Write(string.Format("{3}<span onclick=\"{0}\" class=\"{1}\">{2}</span>", 
                                          genPostBack((NumPages-1).ToString()), m_pagesClass, NumPages, sep));
                }

			if( nextPrevGroupTags )
				if( currentPageNum < NumPages )
					w.Write(string.Format("<span onclick=\"{0}\" class=\"{1}\">{2}</span>", 
                                          genPostBack((m_currentPage+1).ToString()), m_groupingClass, m_nextGroupHtml));
				else
					w.Write(string.Format("<span class=\"disabled\">{0}</span>", m_nextGroupHtml));
			w.Write("</div>");
		}
	}
}
