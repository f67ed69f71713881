/*
 * Accepts GUI widgets added into the container.
 */
namespace Swaf.Gui
{
    public interface ILayoutContainer
    {
        void add( IGuiWidget ctl );
    }
}
