namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for CommandMode.
	/// </summary>
	public enum CommandMode {Normal,Highlighted,Selected};
}
