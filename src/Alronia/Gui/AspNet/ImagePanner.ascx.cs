/*
 * Renders an image panning area as a div, optionally holding a pan controls child. It also writes
 * an inline jQuery ready script that builds a client ImagePan on that div. The script gets a
 * bounce flag, the image URL and the move speed.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;

using Swaf;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

using Alronia.Gui.AspNet;

namespace Alronia.Gui.AspNet
{
public partial class ImagePanner : System.Web.UI.UserControl
{
	
	protected System.Web.UI.WebControls.Unit m_width;
	public System.Web.UI.WebControls.Unit Width
	{
		get{return m_width;}
		set{m_width = value;}
	}

	protected System.Web.UI.WebControls.Unit m_height;
	public System.Web.UI.WebControls.Unit Height
	{
		get{return m_height;}
		set{m_height = value;}
	}

	protected string m_cssClass;
	public string CssClass
	{
		get{return m_cssClass;}
		set{m_cssClass = value;}
	}

	protected bool m_bounceMode = false;
	public bool Bounce
	{
		set{m_bounceMode = value;}
		get{return m_bounceMode;}
	}

	protected int m_moveSpeed = 0;
	public int MoveSpeed
	{
		set{m_moveSpeed = value;}
		get{return m_moveSpeed;}
	}

	protected string m_initImg;
	protected PanControlOption m_panControls = PanControlOption.None;

	public string ImageUrl
	{
		set{m_initImg = value;}
		get{return m_initImg;}
	}
	public PanControlOption ControllerOption
	{
		set{m_panControls = value;}
		get{return m_panControls;}
	}

	protected override void Render(HtmlTextWriter writer)
	{
		StringBuilder cssStyle = new StringBuilder();
		// Width and height enter the inline style only when set to a nonzero value; otherwise the
		// CSS class or the browser decides.
		if(Width.Value != 0)
			cssStyle.Append("width:").Append(Width.ToString()).Append(";");
		if(Height.Value != 0)
			cssStyle.Append("height:").Append(Height.ToString()).Append(";");
		// Only the non-bounce mode gets a pointer cursor.
		if(!Bounce)
			cssStyle.Append("cursor:pointer;");

		writer.Write(
			String.Format("<div id='{0}' style='{1}' {2}>",
				this.ClientID,
				cssStyle.ToString(),
				CssClass == null? "" : "class='" + CssClass + "'"
			)
		);
		if(ControllerOption != PanControlOption.None)
		{
			if(ControllerOption != PanControlOption.None)
			{
				ImagePannerControls controls = new ImagePannerControls();
				// The controls child is linked by the server ID of this control.
				controls.PannerId = ID;
				if(ControllerOption == PanControlOption.Bounce)
					controls.UseBounceControls = true;
				Controls.Add(controls);
			}
		}
		foreach(System.Web.UI.Control c in Controls)
			c.RenderControl(writer);
		// An empty div gets a non-breaking space, so it still renders with content.
		if(Controls.Count == 0) writer.Write("&nbsp;");
		writer.Write("</div>");
		
		// Bouncing is on when either the Bounce property or the Bounce controller option asks for
		// it. For example, Bounce false, that option and speed 3 render the arguments true, the
		// image URL in quotes, and 3.
		bool doBounce = Bounce || ControllerOption == PanControlOption.Bounce;
		writer.Write(String.Format("<script>$(document).ready(function() {{new ImagePan($('#{0}').get(0),{1}, '{2}', {3});}});</script>",
			ClientID, 
			doBounce.ToString().ToLower(), 
			ImageUrl == null? "" : ImageUrl,
			MoveSpeed));
			
	}
}
}
