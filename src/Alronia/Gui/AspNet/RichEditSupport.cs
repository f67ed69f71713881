/*
 * Registers a client script that wraps the FreeTextBox prototype's Event handler to remember which
 * editor last raised an event, so editCommand can run a command on that editor.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Alronia.Gui.AspNet
{
	[ToolboxData("<{0}:RichEditSupport runat=server></{0}:RichEditSupport>")]
	public class RichEditSupport : System.Web.UI.WebControls.WebControl
	{
		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad (e);
			// Keyed by typeof(string) and "RichEditSupport", so several instances on one page
			// register it once; hookup retries every 200 ms until FTB_FreeTextBox exists.
			this.Page.ClientScript.RegisterClientScriptBlock(typeof(string),"RichEditSupport",
 @"
    <script>
    var curName = '';
    
    function highlightNow(e)
    {
        curName = this.id;
        this.OldEvent(e);
    }
    
    function editCommand(cmdType)
    {
        if(curName != '') FTB_API[curName].ExecuteCommand(cmdType);
    }
    
    function hookup()
    {
        try
        {
          var el = FTB_FreeTextBox;
          if(el != null)
          {
            FTB_FreeTextBox.prototype.OldEvent = FTB_FreeTextBox.prototype.Event;
            FTB_FreeTextBox.prototype.Event = highlightNow;            
          }
          else
            setTimeout('hookup()',200);
         }
        catch(e)
        {
            setTimeout('hookup()', 200); 
        }
    }

	setTimeout('hookup()', 200);    
    </script>
			");
			}

		/// <summary>
		/// Left empty so only the control's outer tag is rendered.
		/// </summary>
		protected override void RenderContents(System.Web.UI.HtmlTextWriter output)
		{
		}

	}
}
