using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Swaf.Container;

namespace Alronia.Gui.AspNet 
{
	/// <summary>
	/// This control is mostly like a traditional LinkButton, except that it also maintains a bool state that can be toggled with the press of the button.
	/// </summary>
	public class BoolActionLinkButton : MultiActionLinkButton
	{

	    protected bool m_state;

		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			
			IMap sessionData=Swaf.Application.currentApp.sessionData;
			
			// State is keyed by the control ID in session, so controls sharing an ID share one
			// flag. A missing key reads as false.
			if(sessionData.containsField(ID))
			    m_state=(bool)sessionData[ID];
            else
                m_state=false;
		}
		
		
		protected override void triggerAction()
		{
			IMap sessionData=Swaf.Application.currentApp.sessionData;
			// The flipped value is stored in session before the base action runs, so the session
			// already holds the new state while it runs.
			m_state=!m_state;
			sessionData[ID]=m_state;
			
			base.triggerAction();
		}
		

		/// <summary>
		/// Name of the asp.net control to use when running under the framework's HtmlContentHandler handler.
		/// </summary>
		public override string ContentName
		{
			get
			{
				return "Alronia.Gui.AspNet.MultiActionLinkButton";
			}
		}
		
	}
}
