using System;
using System.ComponentModel;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls;
using System.IO;
using System.Web.UI;


namespace Alronia.Gui.AspNet
{
	/// <summary>
	/// A basic "resizeable" box.  Contains a title bar with [  : ] resize icons.  Use as you would any other div.
	/// </summary>
	[ParseChildren(false)]
	public class DivResize : UserControl
	{
		/// <summary>
		/// These defaults are in pixels and are written into the opening div by Render.
		/// </summary>
		protected int m_width = 400;
		protected int m_height = 450;
		/// <summary>
		/// The div id is fixed, and init_script looks the box up by this same id.
		/// </summary>
		protected static string s_ctlHtml = "<div id='sizearea' style='width:{0}px;height:{1}px;border-width:thin;border-style:solid;' onmousedown='start()'>";
		
		/// <summary>
		/// The default width of this control.
		/// </summary>
		[Category("Appearance")]
		public int Width
		{
			get {return m_width;}
			set {m_width = value;}
		}

		/// <summary>
		/// The default height of this control.
		/// </summary>
		[Category("Appearance")]
		public int Height
		{
			get {return m_height;}
			set {m_height = value;}
		}


		protected override void OnPreRender(EventArgs e)
		{
			// Register our associated JavaScript
			base.OnPreRender (e);
			string r = GetType().Namespace + ".resizer.js";
			// The script must be embedded under exactly the namespace plus ".resizer.js".
			// Otherwise GetManifestResourceStream returns null and the StreamReader constructor
			// throws.
			StreamReader sr = new StreamReader(GetType().Assembly.GetManifestResourceStream(r));
			string js = sr.ReadToEnd();
			sr.Close();
			this.Page.ClientScript.RegisterClientScriptBlock(GetType(),"DivResizerCtl",js,true);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			// Hook up our control behavior
			this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "ResizeLoader", init_script(ID),true);

		}

		protected static string init_script(string id)
		{
			// The second element is this control's ID plus "_baseBody_designEditorArea". For
			// example, ID "box" gives "box_baseBody_designEditorArea".
			return string.Format("sr=new DivResizer(document.getElementById('sizearea'),document.getElementById('{0}_baseBody_designEditorArea'))\n;", id);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// With the defaults this writes width:400px;height:450px.
			writer.Write(string.Format(s_ctlHtml, Width,Height));			
			this.RenderChildren(writer);
			writer.Write("</div>");
		}

		protected override void AddParsedSubObject(object obj)
		{
			// Together with ParseChildren(false), nested markup and literal text become child
			// controls and render inside the div.
			Controls.Add((System.Web.UI.Control) obj);
		}
		
	}
}
