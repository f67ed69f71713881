/*
 * Widget identity and visibility, plus its link to parent business processes.
 */
namespace Swaf.Gui
{
	public interface IWidget 
	{
		string WidgetId { get;}
		string ParentBizProcIds { get; set;}
		BizProcWidgetType BizProcWidgetType { get; set;}
		bool Visible { get; set;}
	}
}
