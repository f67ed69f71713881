/*
 * Keeps what a widget needs while offline: its id, class name and BizProcWidgetType, the ids of
 * its parent bizprocs, and a state map created as a FlexiMap on first access.
 */
namespace Swaf.Gui
{

    /// <summary>
    /// This class holds the state of a widget, including
    /// it's state map and the parent bizproc object id.
    /// </summary>
    public class WidgetOfflineState
    {
        protected Swaf.Container.IMap m_state;

        public string Id;
        public string FullyQualifiedClassName;
        public BizProcWidgetType BizProcWidgetType;

        public WidgetOfflineState(string widgetId, string widgetFullyQualifiedClassName)
        {
            Id = widgetId;
            FullyQualifiedClassName = widgetFullyQualifiedClassName;
        }

        protected System.Collections.Generic.List<string> m_parentBizProcIds = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> ParentBizProcIds
        {
            get { return m_parentBizProcIds; }
        }
        public void setParentBizProcIds(string parentBizProcIds)
        {
            // The list is replaced, not cleared, so a list obtained earlier from ParentBizProcIds
            // keeps its old contents. Splitting is on commas alone with no trimming: "a,b" gives
            // "a" and "b", while "a, b" keeps the leading space.
            m_parentBizProcIds = new System.Collections.Generic.List<string>();
            if (!Swaf.Cmn.IsEmpty(parentBizProcIds))
                ParentBizProcIds.AddRange(parentBizProcIds.Split(','));
        }


        ///<summary>
        ///Get the state
        ///</summary>
        public Swaf.Container.IMap State
        {
            get
            {
                if (m_state == null) m_state = new Swaf.Container.FlexiMap();
                return m_state;
            }
        }
    }
}
