namespace Alronia.Gui.AspNet.Ajax
{
	/// <summary>
	/// Pelvoto client control of the current generation; one that is part of a parent ajax
	/// control is updated by that parent as a unit.
	/// </summary>
	public interface IAjaxClientControl : Alronia.Gui.AspNet.Pelvoto2.IPelvotoClientControl
	{
		bool IsPartOfParentAjaxControl { get; set; }
	}
}
