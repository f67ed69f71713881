/*
 * Shows a view given its name.
 */
namespace Swaf.Gui
{
    public interface IViewHandler
    {
        void showView(string viewName);
    }
}
