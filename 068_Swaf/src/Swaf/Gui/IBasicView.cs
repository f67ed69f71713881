/*
 * Declares three action delegate shapes and a view contract that gives the view's name, navigates
 * to other views, and receives created processes and widgets.
 */
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Swaf.Gui {
	public delegate void ActionParamTrigger(object param);
	public delegate void ActionTrigger();
	public delegate bool BoolActionTrigger();
	
	public interface IBasicView {
		string ViewName { get;}
		void gotoView(string viewName);
		void BizProcCreated(ActiveBizProc bizProc);
		void WidgetCreated(ActiveWidget widget);
	}
}
