/*
 * Base for GUI elements: descriptive, plus a read-only string Id.
 */
namespace Swaf.Gui
{
	public interface IGuiElement : IDescriptive
	{
		string Id {get;}
	}
}
