/*
 * Localizer that adds ASP.NET Menu controls to the inherited control map so their items can be
 * localized like other server controls.
 */
using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.Container;
using Swaf.Gui.AspNet2;

using Alronia;

namespace Alronia.Gui.AspNet.Ajax
{
	public class ServerControlLocalizer : Swaf.Gui.AspNet2.ServerControlLocalizer
	{
	    /// <summary>
	    /// Runs once, before the type is first used. It registers Menu with its Items property and
	    /// IMenuItem's Text and Items properties, and the indexer replaces any Menu entry already
	    /// in the map.
	    /// </summary>
	    static ServerControlLocalizer()
	    {
        	// Extend the control map with the menu control
			Type controlType = null;

			Type menuItemType = typeof(IMenuItem);
			controlType = typeof(System.Web.UI.WebControls.Menu);
			ControlMap[controlType] = new LocalizationInfo(controlType, 
				controlType.GetProperty("Items"), 
				menuItemType.GetProperty("Text"), menuItemType.GetProperty("Text"), menuItemType.GetProperty("Items"));
		}

		//---------------------------------------------------------------------
		public ServerControlLocalizer() : base()
		{
		}
		
		//---------------------------------------------------------------------
		public ServerControlLocalizer(string dummy) : base()
		{
		}
	}
}
