namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for ITrigger.
	/// </summary>
	public interface IActionTrigger : IWidget
	{
		/// <summary>
		/// Holds action ids; call setupStateFromActions after changing it.
		/// </summary>
		string Actions {get;set;}
		void setupStateFromActions();
	}
}
