/*
 * Event signature for command changes: enablement or display information.
 */
namespace Swaf.Gui
{
	public enum CommandChangeType
	{
		Enabled,
		DisplayInfo
	};

	public delegate void CommandChanged(object sender, CommandChangeType type);

}
