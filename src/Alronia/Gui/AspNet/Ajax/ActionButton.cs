/*
 * Server-side action button that, on Pelvoto or Ajax-enabled pages, turns its click into a
 * client-side business process event instead of a form submit. During pre-render it looks up the
 * button's actions and rewrites ClientClick to call the owning process's triggerEvent. It also
 * registers startup script that wraps the rendered element in a ClientControl and adds it to that
 * process. getState reports the action's enabled and visible state to the client, and
 * processAjaxEvent sends client events either to business object selection or to the normal
 * OnClick handling.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

using System.Xml;

using Swaf;
using Swaf.Gui;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;


namespace Alronia.Gui.AspNet.Ajax
{
	//----------------------------------------------------------------------------
	public class ActionButton : Swaf.Gui.AspNet2.ActionButton, IAjaxClientControl, IWidget
	{
		/// <summary>
		/// Format slots: {0} is the parent process Id that prefixes the client BizProc object name,
		/// {1} the element id, and {2} optional extra script such as hiding the element.
		/// </summary>
		protected static string s_setupScript = 
			@"
var c = new ClientControl(document.getElementById('{1}'), setActionButtonState, getActionButtonState);
c.id = '{1}';
{2}
{0}BizProc.addClientControl(c);
";

		//---------------------------------------------------------------------
		public ActionButton() : base()
		{
		}
		
		
		//---------------------------------------------------------------------
		public ActionButton(ActiveWidget widget) : base(widget)
		{
		}


		//---------------------------------------------------------------------
		protected bool m_isPartOfParentAjaxControl = false;
		public bool IsPartOfParentAjaxControl
		{
			get { return m_isPartOfParentAjaxControl; }
			set { m_isPartOfParentAjaxControl = value; }
		}


        //------------------------------------------------------------------------
		protected override void OnPreRender(EventArgs e)
		{
			bool used = false;
			IList<IAction> actions = null;
			
			// A canceled trigger skips all Ajax wiring; the button still renders through the base
			// class with its data-options attribute.
			if (!m_canceledTrigger)
			{
				// Check if we need to trigger an action
				actions = BPC.getBizProcActions(Actions, false);
				// Ajax wiring happens only on Pelvoto pages; otherwise the button keeps its normal
				// submit behaviour.
				if (actions.Count > 0 && 
					((Page is IPelvotoPage) || (Page is PelvotoBasePage) && ((PelvotoBasePage)Page).UsingAjax))
				{
					// Reached when at least one action exists and the page is an IPelvotoPage, or
					// is a PelvotoBasePage with UsingAjax set, because && binds tighter than ||.
					used = true;

					// If we get to this point then we are using an Ajax type post back
					UseSubmitBehavior = false;

					// Append the action trigger code to the click event
					string postTrigger = "return false;";
					if (AfterClientClick != null)	postTrigger = AfterClientClick;
					string parameter = (TriggerParam == null) ? "" : TriggerParam;
					// A TriggerParam starting with javascript: is passed as a raw script
					// expression without the prefix; any other value is quoted as a string
					// literal, and null becomes an empty string.
					if (parameter.StartsWith("javascript:", StringComparison.CurrentCultureIgnoreCase))
						parameter = parameter.Substring("javascript:".Length);
					else
						parameter = string.Format("\"{0}\"", parameter);
								
					// Only the first action is wired to the click.
					IAction action = actions[0];
					// Example: process Id p1, widget btn, action save, no client script and no
					// AfterClientClick give p1BizProc.triggerEvent("btn","save");return false; so
					// the browser does not post the page.
					if (TriggerParam == null)
						ClientClick = string.Format(
							"{3}{0}BizProc.triggerEvent(\"{1}\",\"{4}\");{2}",
							action.ParentProcess.Id, WidgetId, postTrigger, m_clientScript, action.Id);
					else
						ClientClick = string.Format(
							"{3}{0}BizProc.triggerEvent(\"{1}\",\"{4}\", {5});{2}",
							action.ParentProcess.Id, WidgetId, postTrigger, m_clientScript, action.Id, parameter);
					// The shared global script uses one fixed key, so it is emitted once per page
					// however many buttons register it.
					Page.ClientScript.RegisterStartupScript(typeof(ActionButton), "ActionGlobal", ActionCheckBox.s_globalScript, true);
				}
			}
            base.OnPreRender(e);

            // data-options is built from InnerVisible before it is forced to true below, so the
            // client still receives the button's real visibility.
            this.Attributes.Add("data-options", 
                string.Format("{{\"visible\": {0}, \"parentBizProc\": \"{1}\"}}",
                    InnerVisible ? "true" : "false", ParentBizProcIds));
			if (used)
			{
				// A hidden button is hidden by the client control instead, so its markup is still
				// rendered for the control to find.
				Page.ClientScript.RegisterStartupScript(typeof(ActionButton), WidgetId, string.Format(s_setupScript,
					actions[0].ParentProcess.Id, WidgetId, InnerVisible ? "" : "c.dhtmlObj.style.display = 'none';"), true);
				// Must come after the data-options and setup-script steps, because both read the
				// original InnerVisible value.
				InnerVisible = true;
			}
        }


		public void setState(XmlElement clientState)
		{
			// Don't care
		}

		
		public void getState(XmlElement clientState, string pageHtml)
		{
			if (m_canceledTrigger)
				return;
			
			// Get my action
			IAction action = getActionForAvailability();
			if (action != null)
			{
				// The values come from bool.ToString, so the client receives True or False;
				// visible is False only when availability is none.
				clientState.SetAttribute("enabled", action.Enabled.ToString());
				clientState.SetAttribute("visible", (action.Availability != ActionAvailability.none).ToString());
			}
			else
			{
				// Without an action the button is reported disabled with an empty action name, and
				// no visible attribute is written.
				clientState.SetAttribute("action", "");
				clientState.SetAttribute("enabled", false.ToString());
			}
			
			// Record the text
			if (Text != null && Text != "")
				clientState.SetAttribute("label", Text);
		}


		public void processAjaxEvent(XmlElement eventInfo)
		{
			string value;
			ActiveBizProc abp;
			
			// A bizObjSelected event selects the given value in the first parent business process,
			// passing this button as the source.
			if (eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
			{
				value = eventInfo.GetAttribute("value");
				abp = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
				abp.BizProc.selectBizObj(value, this);
			}
			else
			{
				// It is a change in state
				string oldTriggerParam = null;
				string newVal = eventInfo.GetAttribute("value");
				// A non-empty event value temporarily replaces TriggerParam for the OnClick call,
				// and a previous non-null value is put back afterward.
				if (!Cmn.IsEmpty(newVal))
				{
					oldTriggerParam = TriggerParam;
					TriggerParam = newVal;
				}
				
				OnClick();
				
				if (oldTriggerParam != null)
					TriggerParam = oldTriggerParam;
			}
		}
		
		//-----------------------------------------
		public bool NeedToGenerateHtmlWithServerControls
		{
			get { return false; }
		}

		//-----------------------------------------
		public bool CreateOnLoad
		{
			// Write-only; the value goes into the inherited create-on-load flag.
			set { m_createActiveOnLoad = value; }
		}
	}
}
