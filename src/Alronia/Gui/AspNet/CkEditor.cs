using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Alronia.Gui.AspNet
{
	/// <summary>
	/// A multi-line text box that the CKEditor script turns into a rich text editor, with the
	/// config object built by innerBuildConfigOptions.
	/// </summary>
	public class CkEditor : TextBox
	{
		public CkEditor()
		{
			TextMode = TextBoxMode.MultiLine;
		}

		/// <summary>The editor's language code, such as "fr".</summary>
		public string Language { get; set; }

		public static void setupScripts(Page page)
		{
			page.ClientScript.RegisterClientScriptInclude(typeof(CkEditor), "ckeditor", "/js/ckeditor/ckeditor.js");
		}

		/// <summary>The script text of the editor's config object.</summary>
		protected virtual string innerBuildConfigOptions()
		{
			return string.IsNullOrEmpty(Language) ? "{}" : "{language:'" + Language + "'}";
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			setupScripts(Page);
			Page.ClientScript.RegisterStartupScript(typeof(CkEditor), ClientID,
				string.Format("CKEDITOR.replace('{0}', {1});", ClientID, innerBuildConfigOptions()), true);
		}
	}
}
