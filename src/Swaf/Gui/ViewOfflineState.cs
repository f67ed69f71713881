/*
 * Serializable holder for one page's saved offline state: the page id, plus string-keyed
 * dictionaries of business-process and widget states that both start empty.
 */
using System;
using System.Collections.Generic;
using Swaf.Container;
using Swaf.Gui;

namespace Swaf.Gui
{
    [Serializable()]
    public class ViewOfflineState
    {
        public string PageId;
        public Dictionary<string, BizProcOfflineState> BizProcStates =
            new Dictionary<string, BizProcOfflineState>();
        public Dictionary<string, WidgetOfflineState> WidgetStates =
            new Dictionary<string, WidgetOfflineState>();

        public ViewOfflineState(string pageId)
        {
            PageId = pageId;
        }
    }
}
