/*
 * Extends IPage with a read-only flag for AJAX event requests.
 */
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	public interface IPelvotoPage : IPage
	{
		bool IsAjaxEvent { get; }
	}
}
