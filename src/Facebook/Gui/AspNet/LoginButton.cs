/*
 * Facebook login control that shows its content only while Facebook is in use. It builds a script
 * that sends a 'validateFacebookLogin' event for the parent business processes through the client
 * coordinator. Its startup script subscribes to the SDK's auth.login event.
 */
using System.Web;
using System.Web.UI;

namespace Facebook.Gui.AspNet
{
	[ToolboxData("<{0}:LoginButton runat=server></{0}:LoginButton>")]
	public class LoginButton : BaseFacebookControl
	{
		public LoginButton()
		{}
		public LoginButton(Swaf.Gui.ActiveWidget widget) : base(widget)
		{}

		protected string m_text = "";
		public string Text
		{
			get { return m_text; }
			set { m_text = value; }
		}

		public string Permissions
		{
			get
			{
				// The requested permissions form a fixed, comma-separated list.
				return "email,user_birthday,user_photos";
			}
		}

		public string OnLoginScript
		{
			get
			{
				// The parent process ids are inserted as the event's first argument.
				return string.Format(@"
		bizProcManager.triggerEvent(null, new EventInfo('{0}', 'validateFacebookLogin'));
", ParentBizProcIds);
			}
		}

		protected override string additionalFacebookStartupScript()
		{
			// On a login that returns an access token, the script clicks every element with class
			// fbVdone; doubled braces emit literal braces.
			return string.Format(@"
FB.Event.subscribe('auth.login', function(rsp) {{
    if (rsp.authResponse.accessToken) {{
      // A user has logged in, and a new cookie has been saved		
		//bizProcManager.triggerEvent(null, new EventInfo('{0}', 'validateFacebookLogin'));
		$('.fbVdone').click();
    }} else {{
      // The user has logged out, and the cookie has been cleared
    }}
  }});
", ParentBizProcIds);
		}

		public override string ContentName
		{
			get
			{
				// An empty content name is returned when the button should not show.
				return ShouldShowLoginButton? base.ContentName : "";
			}
		}

		protected bool ShouldShowLoginButton
		{
			get
			{
				return UsingFacebook;
			}
		}
	}
}
