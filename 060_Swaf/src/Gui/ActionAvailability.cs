/*
 * Four availability states for an action, with notSet kept distinct from none.
 */
namespace Swaf.Gui
{
	public enum ActionAvailability {notSet,none,disabled,enabled};

}
