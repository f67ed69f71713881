using Swaf.Security;

namespace Facebook.Gui.AspNet
{
	/// <summary>
	/// Privilege levels at which the Facebook controls show their content: the option editor to
	/// users who may edit, the control itself to users who may view.
	/// </summary>
	internal static class SecDef
	{
		public const Privileges ViewNoEditLevel = Privileges.Edit;
		public const Privileges NoViewEditLevel = Privileges.ReadOnly;
	}
}
