/*
 * Contract for a coordinator that exposes its host view, messenger and page state and keeps active
 * business processes and widgets in dictionaries keyed by string id. Callers look up entries by
 * id, add, get and remove per-process offline state, and find dependent processes. Callers can
 * also resolve actions from an id string and fetch data values from the host environment.
 */
using System.Collections.Generic;
using Swaf.BizRule;
namespace Swaf.Gui
{
	public interface IBizProcCoordinator {
		IMessanger Messenger{ get; }	
		IBasicView HostView { get; }
		Dictionary<string, ActiveBizProc> ActiveBizProcs{ get; }
		Dictionary<string, ActiveWidget> ActiveWidgets{ get; }
		ViewOfflineState PageState { get;}
		List<ActiveBizProc> getDependentBizProcs(string bizProcId);

		void defineActiveWidget(ActiveWidget widget);
		ActiveBizProc getActiveBizProc(string bizProcId);
		ActiveWidget getActiveWidget(string widgetId);
		WidgetOfflineState getWidgetOfflineState(string widgetId);
		BizProcOfflineState getBizProcOfflineState(string bizProcId);
		void removeBizProcOfflineState(string bizProcId);
		BizProcOfflineState addBizProcOfflineState(BizProcOfflineState state);
		List<IAction> getBizProcActions(string actionIds);
		object getDataValueFromHostEnvironment(string dataId, ActiveBizProc bizProc);
	}
}
