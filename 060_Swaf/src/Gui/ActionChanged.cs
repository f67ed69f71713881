/*
 * Event signature for action changes, tagged with which aspect changed.
 */
namespace Swaf.Gui
{
	public enum ActionChangeType
	{
		Enabled,
		OperationState,
		ParameterOptions,
		Availability
	};

	public delegate void ActionChanged(object sender, ActionChangeType type);
}
