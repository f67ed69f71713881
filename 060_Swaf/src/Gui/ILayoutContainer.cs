/*
 * Something GUI widgets can be added to, one widget per call.
 */
namespace Swaf.Gui
{
	public interface ILayoutContainer
	{
		void add(IGuiWidget ctl);
	}
}
