/*
 * Ajax variant of the CKEditor control that sets the editor language from the current application
 * culture and resolves resource references in the generated configuration.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.BizObj;

using Alronia;
using Alronia.Gui.AspNet;
using Alronia.Gui.AspNet.Ajax;

namespace Alronia.Gui.AspNet.Ajax
{
	//---------------------------------------------------------------------
    [Themeable(true)]
	[AspNetHostingPermission(System.Security.Permissions.SecurityAction.Demand, Level=AspNetHostingPermissionLevel.Minimal)]
	public class CkEditor : Alronia.Gui.AspNet.CkEditor
	{
        //---------------------------------------------------------------------
        protected override string innerBuildConfigOptions()
        {
            IBizObj item = Application.currentApp.resMgr.CurrentCulture;
            string dotnetCulture = (string)item["dotNetBaseCulture"];
            if (!Cmn.IsEmpty(dotnetCulture))
            {
                // Only the part before the first hyphen is used, so a dotNetBaseCulture of en-US
                // sets Language to en; an empty value leaves Language unchanged.
                string[] parts = dotnetCulture.Split('-');
                this.Language = parts[0];
        	}
        	
        	// The base options are built after Language is set, so they can include it, and are
        	// then passed through the resource manager's resolve.
        	return Application.currentApp.resMgr.resolve(base.innerBuildConfigOptions());
        }
    }
}
