/*
 * Roles a widget can play within a business process, ending with other.
 */
namespace Swaf.Gui
{
	public enum BizProcWidgetType { list, disp, criteria, pager, button, altList, altDisp, other};
}
