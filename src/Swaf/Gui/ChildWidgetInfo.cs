namespace Swaf.Gui
{
  /// <summary>
  /// used by widget resolvers who use <GroupOfWidgets> widget to describe multiple, consecutive, child widget
  /// </summary>

  public class ChildWidgetInfo
  {

    public string WidgetId;
    public string BizProcWidgetType;
 
    public ChildWidgetInfo(string widgetId, string bizProcWidgetType)
    {
      WidgetId = widgetId;
      BizProcWidgetType = bizProcWidgetType;
    }
  }
}
