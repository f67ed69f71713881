/*
 * Actions keyed by Id; addAction replaces any action with the same Id.
 */
namespace Swaf.Gui
{
	using System.Collections.Generic;
	using Container;

	public class Actions : Dictionary<string, IAction>
	{
		public void addAction(IAction action)
		{
			this[action.Id] = action;
		}
	}
}
