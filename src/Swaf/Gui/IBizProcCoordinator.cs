/*
 * Tracks a view's active business processes and widgets in string-keyed dictionaries. It also
 * holds offline state objects for each of them and for the page itself. Entries are looked up and
 * removed by id, and dependent business processes are found from a business process id. A string
 * of action ids resolves to a list of IAction, with isTriggerEvent false unless it is passed. The
 * host view and a messenger are exposed.
 */
using System.Collections.Generic;

namespace Swaf.Gui
{
    ///<summary>Coordinates the active business processes and widgets of a view.</summary>
    public interface IBizProcCoordinator
    {
        ViewOfflineState PageState { get; }

        BizProcOfflineState addBizProcOfflineState( BizProcOfflineState state );

        ActiveBizProc getActiveBizProc( string bizProcId );

        ActiveWidget getActiveWidget( string widgetId );

        void defineActiveWidget( ActiveWidget widget );

        List<IAction> getBizProcActions( string actionIds, bool isTriggerEvent = false );

        BizProcOfflineState getBizProcOfflineState( string bizProcId );

        object getDataValueFromHostEnvironment( string dataId, ActiveBizProc bizProc );

        List<ActiveBizProc> getDependentBizProcs( string bizProcId );

        WidgetOfflineState getWidgetOfflineState( string widgetId );

        void removeActiveBizProc( string bizProcId );

        void removeBizProcOfflineState( string bizProcId );

        IBasicView HostView { get; }

        Dictionary<string, ActiveBizProc> ActiveBizProcs { get; }

        Dictionary<string, ActiveWidget> ActiveWidgets { get; }

        IMessanger Messenger { get; }
    }
}
