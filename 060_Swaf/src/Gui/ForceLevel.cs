namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for ForceLevel.
	/// </summary>
	public enum ForceLevel 
	{
		/// <summary>
		/// Ordered from weakest to strongest data fetching before display.
		/// </summary>
		showIfHasData,
		mustShowGetDetailsDataIfNeeded,
		mustShowGetAllDataIfNeeded,
		mustShowForceDataRetrieval
	}
}
