/*
 * Connects a server-side action check box to the client-side Ajax business-process scripts.
 * Pre-render points the click script at the first runnable action and registers two startup
 * scripts: shared state functions, and a per-widget ClientControl setup. getState then fills the
 * XML those client functions read. processAjaxEvent turns client events into either a biz object
 * selection or a click carrying the checked state.
 */
using System;
using System.Web.UI;
using System.Collections.Generic;
using System.Xml;

using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Alronia.Gui.AspNet.Ajax;
using IPelvotoPage = Alronia.Gui.AspNet.Pelvoto2.IPelvotoPage;

namespace Alronia.Gui.AspNet.Ajax
{
public class ActionCheckBox : Swaf.Gui.AspNet2.ActionCheckBox, IAjaxClientControl
{
	public ActionCheckBox()
	{}

	public ActionCheckBox(ActiveWidget widget)
		: base(widget)
	{}

	protected bool m_isPartOfParentAjaxControl = false;

	/// <summary>
	/// {0} is the parent process id, which prefixes the client variable &lt;id&gt;BizProc; {1} is
	/// the element id; {2} is extra script, used here to hide the element.
	/// </summary>
	protected static string s_setupScript = "\r\nvar c = new ClientControl(document.getElementById('{1}'), setActionButtonState, getActionButtonState);\r\nc.id = '{1}';\r\n{2}\r\n{0}BizProc.addClientControl(c);\r\n";

	/// <summary>
	/// setActionButtonState applies the enabled, visible and optional label attributes written by
	/// getState; getActionButtonState reports the element name as the action.
	/// </summary>
	protected internal static string s_globalScript = "\r\nfunction setActionButtonState(stateEl)\r\n{\r\n\ttry\r\n\t{\r\n\tthis.dhtmlObj.disabled = stateEl.getAttribute('enabled').toLowerCase() == 'true'?false:true;\r\n\tthis.dhtmlObj.style.display = stateEl.getAttribute('visible').toLowerCase() == 'true'?'inline':'none';\r\n\tvar label = stateEl.getAttributeNode('label');\r\n\tif(label != null)\r\n\t\tthis.dhtmlObj.innerHTML = label.text;\r\n\t}catch(e){}\r\n}\r\nfunction getActionButtonState(stateEl)\r\n{\r\n\ttry{stateEl.setAttribute('action', this.dhtmlObj.name);}catch(e){}\r\n}\r\n";

	protected override void OnPreRender(EventArgs e)
	{
		bool usedAjax = false;
		List<IAction> runActions = null;
		if(!m_canceledTrigger)
		{
			runActions = BPC.getBizProcActions(Actions, false);
			// Ajax wiring applies only when an action can run and the page is an IPelvotoPage or a
			// PelvotoBasePage with Ajax on; otherwise the base click behavior stays.
			if(runActions.Count > 0 && (Page is IPelvotoPage || (Page is PelvotoBasePage && ((PelvotoBasePage)Page).UsingAjax)))
			{
				usedAjax = true;
				string afterClientClick = ""; //This is for forms that also need to post information.
				if(AfterClientClick != null)
					afterClientClick = AfterClientClick;
				// Only the first runnable action is triggered, and jQuery's attr sends the current
				// checked state as the event value.
				IAction action = runActions[0];
				ClientClick = String.Format(
@"{3}{0}BizProc.triggerEvent(""{1}"",""{4}"", $(""#{1}"").attr(""checked""));{2}",
					action.ParentProcess.Id, //0
					WidgetId, //1
					afterClientClick, //2
					m_clientScript, //3
					action.Id //4
				);
				// A fixed type and key make the page emit this shared script once, however many
				// such controls it holds.
				Page.ClientScript.RegisterStartupScript(typeof(ActionButton), "ActionGlobal", s_globalScript, true);
			}
		}

		base.OnPreRender(e);  
		//Call base after you set the client script so that base can create the onclick client script connection.

		if(usedAjax)
		{
			// The hidden state travels to the client as a display:none line, and InnerVisible is
			// then set to true.
			Page.ClientScript.RegisterStartupScript(typeof(ActionButton), WidgetId, String.Format(s_setupScript, runActions[0].ParentProcess.Id, WidgetId, (InnerVisible?"":"c.dhtmlObj.style.display = 'none';")), true);
			InnerVisible = true;
		}
	}

	//IAjaxControl Methods
	public bool IsPartOfParentAjaxControl
	{
		get { return m_isPartOfParentAjaxControl; }
		set { m_isPartOfParentAjaxControl = value; }
	}

	public void setState(System.Xml.XmlElement clientState)
	{

	}

	public void getState(System.Xml.XmlElement clientState, string pageHtml)
	{
		if(m_canceledTrigger) return;
		IAction action = getActionForAvailability();
		if(action != null)
		{
			clientState.SetAttribute("enabled", action.Enabled.ToString());
			clientState.SetAttribute("visible", (action.Availability != ActionAvailability.none).ToString());
		}
		else
		{
			clientState.SetAttribute("action", "");
			clientState.SetAttribute("enabled", false.ToString());
		}

		if(Text != null && Text != "")
			clientState.SetAttribute("label", Text);
	}

	public void processAjaxEvent(XmlElement eventInfo)
	{
		if(eventInfo.GetAttribute("event").CompareTo("bizObjSelected") == 0)
		{
			string val = eventInfo.GetAttribute("value");
			ActiveBizProc abizProc = BPC.getActiveBizProc(State.ParentBizProcIds[0]);
			abizProc.BizProc.selectBizObj(val, this);
		}
		else
		{
			string val = eventInfo.GetAttribute("value");
			// Anything other than "0" or a case-insensitive "false" counts as checked: "true"
			// gives true, "False" gives false, and an empty string gives true.
			bool b = "0".CompareTo(val) != 0 && String.Compare("false", val, true) != 0;
			this.OnClick(b);
		}
	}

	public bool NeedToGenerateHtmlWithServerControls
	{
		get{return false;}
	}

	public bool CreateOnLoad {set{m_createActiveOnLoad = value;}}
}
}
