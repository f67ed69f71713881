/*
 * Receives requests to show a view identified by its name.
 */
namespace Swaf.Gui
{
	public interface IViewHandler
	{
		void showView(string viewName);
	}
}
