/*
 * Registers, when the type loads, localization for Menu controls: items are read through
 * Menu.Items, each IMenuItem's Text is translated, and children are reached through
 * IMenuItem.Items.
 */
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Swaf;
using Swaf.Container;
using Swaf.Gui;

namespace Alronia.Gui.AspNet
{
	public  class ServerControlLocalizer : Swaf.Gui.AspNet2.ServerControlLocalizer
	{
		static ServerControlLocalizer()
		{
			System.Type menu=null;
			System.Type menuItemType = typeof(Alronia.IMenuItem);
			menu = typeof(Menu);
			ControlMap[menu] = new LocalizationInfo(menu, menu.GetProperty("Items"), menuItemType.GetProperty("Text"), menuItemType.GetProperty("Text"), menuItemType.GetProperty("Items"));
		}	
		public ServerControlLocalizer() : base() {}
		/// <summary>
		/// The string argument is ignored.
		/// </summary>
		public ServerControlLocalizer(string dummy) : base() {}
	}
}
