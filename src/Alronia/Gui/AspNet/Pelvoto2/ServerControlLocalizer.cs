/*
 * Registers, once when the type loads, how Pelvoto.Menu controls are localized: items are reached
 * through the menu's Items property, each MenuItem's Text is translated, and child items are
 * walked through MenuItem.Items.
 */
using System;
using System.Web.UI.WebControls;

namespace Alronia.Gui.AspNet.Pelvoto2
{
    /// <summary>
    /// Adds the ability to localize strings in the Pelvoto Menu control
    /// </summary>
	public class ServerControlLocalizer : Swaf.Gui.AspNet2.ServerControlLocalizer
	{
        static ServerControlLocalizer()
        {
            Type controlType = null;

            Type menuItemType = typeof(System.Web.UI.WebControls.MenuItem);

            controlType = typeof(Pelvoto.Menu);
            ControlMap[controlType] =
              new LocalizationInfo(controlType,
                controlType.GetProperty("Items"),
                menuItemType.GetProperty("Text"),
                menuItemType.GetProperty("Text"),
                menuItemType.GetProperty("Items"));
        }

        #region Constructors

        public ServerControlLocalizer() { }
        /// <summary>
        /// The string argument is ignored, so both constructors behave the same.
        /// </summary>
        public ServerControlLocalizer(string dummy) { }

        #endregion
	}
}
