namespace Swaf.Gui
{
	/// <summary>
	/// Summary description for GuiType.
	/// </summary>
	public enum GuiType {Unknown,WinForm,Browser,GDI,AspNet};
}
