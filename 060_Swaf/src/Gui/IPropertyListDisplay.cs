/*
 * A display to which named, typed items are defined one at a time.
 */
namespace Swaf.Gui
{
	public interface IPropertyListDisplay
	{
		void defineItem(string name, string type);
	}

}
