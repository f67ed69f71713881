/*
 * Provides a menu item whose click opens a modal dialog and runs the base click script only when
 * the dialog returns true. Otherwise the click is cancelled.
 */
using System;

using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Ajax
{
[Serializable]
public class ActionPopupMenuItem : ActionMenuItem
{
	/// <summary>
	/// Page to which the menu sends the user when this item is clicked.
	/// </summary>
	protected string m_popupPage;
	protected string m_popupTitle;
	protected string m_popupWidth;
	protected string m_popupHeight;
	protected string m_popupParam;

	public string PopupPage
	{
		get { return m_popupPage;}
		set {m_popupPage = value;}
	}

	public string PopupWidth
	{
		get { return m_popupWidth;}
		set {m_popupWidth = value;}
	}

	public string PopupHeight
	{
		get { return m_popupHeight;}
		set {m_popupHeight = value;}
	}

	public string PopupTitle
	{
		get { return m_popupTitle;}
		set {m_popupTitle = value;}
	}
	public string PopupParam
	{
		get { return m_popupParam;}
		set {m_popupParam = value;}
	}

	/// <summary>
	/// {0} is the page, {3} the title passed as query parameter T, {1} and {2} the size, {4} the
	/// base click script and {5} the dialog argument; doubled braces emit literal braces.
	/// </summary>
	protected static string s_popupScript = "if(window.showModalDialog(\"{0}?T={3}\",{5},\"dialogWidth:{1}; dialogHeight:{2}; center:yes; resizable: yes; help: no \")==true){{{4}}}else return false;";

	public override string ClientClick
	{
		get 
		{
			string cc = base.ClientClick;
			if(cc == null) cc = "";

			string popupParam = PopupParam;
			// A missing parameter becomes the JavaScript literal null, so the dialog call stays
			// valid.
			if(popupParam == null) popupParam = "null";

			return string.Format(s_popupScript, PopupPage, PopupWidth, PopupHeight, PopupTitle, cc, popupParam);
		}
		set{base.ClientClick = value;}
	}

	public override object TriggerParam
	{
		get 
		{
			// The session value is read once and then cleared, so a second read returns null until
			// something stores it again.
			object ret = Swaf.Application.currentApp.sessionData["AjaxPopupActionState"];
			Swaf.Application.currentApp.sessionData["AjaxPopupActionState"] = null;
			return ret;}
	}
}
}
