using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Swaf.Gui.AspNet2
{
    public class ActionlessForm : HtmlForm
    {
        /// <summary>
        /// Writes name, method, the remaining attributes and id, and never writes action, so the
        /// form posts back to whatever URL the browser shows.
        /// </summary>
        protected override void RenderAttributes(HtmlTextWriter writer)
        {
            writer.WriteAttribute("name", Name);
            Attributes.Remove("name");
            writer.WriteAttribute("method", Method);
            Attributes.Remove("method");
            Attributes.Render(writer);
            Attributes.Remove("action");

            
            // ASP.NET won't render id because we don't have an action, so
            // it is added here as an attribute
            if (ID != null) writer.WriteAttribute("id", ClientID);
        }
    }
}
