namespace Alronia.Gui.AspNet
{
	/// <summary>The controls an ImagePanner shows: none, the normal pan controls, or the bounce controls.</summary>
	public enum PanControlOption { None, Normal, Bounce }
}
