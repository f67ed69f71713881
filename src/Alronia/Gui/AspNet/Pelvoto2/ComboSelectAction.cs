/*
 * Three choices of response to a combo selection.
 */
namespace Alronia.Gui.AspNet.Pelvoto2
{
	public enum ComboSelectAction
	{
		DoNothing,
		TriggerBizProcSelect,
        RefreshOnly
	}
}
