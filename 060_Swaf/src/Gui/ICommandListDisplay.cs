/*
 * A widget that shows commands, each added with its own call.
 */
namespace Swaf.Gui
{
	public interface ICommandListDisplay : IGuiWidget
	{
		void addCommand(ICommand cmd);
	}
}
