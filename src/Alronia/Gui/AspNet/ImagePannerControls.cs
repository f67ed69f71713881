using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Swaf;



namespace Alronia.Gui.AspNet 
{
	/// <summary>
	///	    This class creates (2) UI controls for the ImagePanner class (similar to a toolbar on a VCR). 
	///	    This first is a mouseover control, while the second uses proper buttons.
	///  	  This ctrl is created w/the following tag:
	///			&lt;alronia:ImagePannerControls PannerId="homeImagePanner" CssClass="Editor" runat="server" /&gt;
	///	    PannerId must match the ID of the ImagePanner being controlled.
	///	    If you require the server-side control instance, you can get it using FindControl.
	/// </summary>
	public class ImagePannerControls : UserControl
	{
	    protected string m_cssClass;
        protected string m_pannerId;              // ID of the ImagePanner instance to control
        
        public string CssClass 
        {
            get {return m_cssClass;}
            set {m_cssClass=value;}
        }

        public string PannerId 
        {
            get {return m_pannerId;}
            set {m_pannerId=value;}
        }
        
		public bool UseBounceControls 
		{
			get {return m_bounceControls;}
			set {m_bounceControls=value;}
		}
        
        
		protected override void Render(HtmlTextWriter writer)
		{
			// Nothing is rendered when PannerId is empty or no control with that ID is found.
			if (!Cmn.IsEmpty(PannerId) )
			{
				// The search starts at the page and crosses naming containers. If the same ID
				// appears in several places, the first one in tree order wins.
				Control pc = searchControl(PannerId,Page);
				if (pc != null) 
				{                                    
					// The map name uses this control's ClientID, so several instances keep
					// distinct maps. getPan always receives the panner's ClientID. Slow, Medium
					// and Fast call moveAt with -1, -2 and -4.
					if (m_bounceControls) 
					{
					    // Mouse-over controls
						writer.Write(string.Format(
@"<map name='{0}PlayerMap'>
		<area href=""javascript: void getPan('{1}').stop()"" shape='rect' coords='0, 0, 24, 22' alt='Stop'>
		<area href=""javascript: void getPan('{1}').moveAt(-1)"" shape='rect' coords='35, 0, 53, 22' alt='Slow'>
		<area href=""javascript: void getPan('{1}').moveAt(-2)"" shape='rect' coords='67, 0, 89, 22'  alt='Medium'>
		<area href=""javascript: void getPan('{1}').moveAt(-4)"" shape='rect' coords='100, 0, 126, 22' alt='Fast'>
	</map>
	<img border='0' src='/images/PlayerButtons.gif' usemap='#{0}PlayerMap' width='127' height='23' align=bottom>"
						, ClientID
						,pc.ClientID				
						));
					}
					else
					{
					    // Normal buttons
						writer.Write(string.Format(
							"<table border=0 id='{0}'><tr>\r\n\t" +
							"<td><button onclick=\"getPan('{1}').moveMore('left')\" type='button'>&nbsp;&lt;&lt;&nbsp;</button></td>\r\n\t" + 
							"<td><button onclick=\"getPan('{1}').stop()\" type='button'>Stop</button></td>\r\n\t" + 
							"<td><button onclick=\"getPan('{1}').moveMore('right')\" type='button'>&nbsp;&gt;&gt;&nbsp;</button></td>\r\n" + 
							"</tr></table>"
							, ClientID
							, pc.ClientID
						));
					}
				}
			}
		}

		protected Control searchControl(string id,Control parent)
		{
			// This is a depth-first search: each child's subtree is searched before the next
			// sibling. It returns null when nothing matches, including for a parent with no
			// children. A child with a null ID never matches.
			foreach(Control c in parent.Controls)
			{
				if (id.Equals(c.ID))
					return c;
				else
				{
					Control output = searchControl(id, c);
					if (output != null)
						return output;
				}
			}   
			return null;
		}     
		
		/// <summary>
		/// When false, the plain Stop and left/right buttons are rendered instead of the image map.
		/// </summary>
		protected bool     m_bounceControls = false;		

	}
}
