/*
 * Google Maps list display fitted to the Ajax client-control contract while keeping no client
 * state of its own. setState, getState and processAjaxEvent do nothing, so Ajax round trips
 * neither read nor change the map. It also reports that it needs no HTML generated through server
 * controls.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet.Ajax
{
	//-----------------------------------------
	public class AjaxGoogleMap3BizObjListDisplay : GoogleMap.Gui.AspNet.GoogleMap3BizObjListDisplay, IAjaxClientControl, IWidget
	{
		//==========================================================================
		private bool m_myPushPinSelectEvent = false;

		
		//-------------------------------------------------------------------------
		public AjaxGoogleMap3BizObjListDisplay() : base()
		{
		}
		
		
		//-------------------------------------------------------------------------
		public AjaxGoogleMap3BizObjListDisplay(ActiveWidget widget) : base(widget)
		{
		}
		
		
		//-----------------------------------------
		protected bool m_isPartOfParentAjaxControl = false;
		/// <summary>
		/// Plain stored flag with no logic of its own; this class does not read it.
		/// </summary>
		public bool IsPartOfParentAjaxControl
		{
			get { return m_isPartOfParentAjaxControl; }
			set { m_isPartOfParentAjaxControl = value; }
		}

		//-----------------------------------------
		private bool m_createActiveOnLoad = true;
		/// <summary>
		/// Write-only; the flag defaults to true and is held in a field declared in this class.
		/// </summary>
		public bool CreateOnLoad
		{
			set { m_createActiveOnLoad = value; }
		}

		//--------------------------------------------------
		public void setState(XmlElement clientState)
		{}

		//--------------------------------------------------
		public void getState(XmlElement clientState, string pageHtml)
		{}


		//--------------------------------------------------
		public void processAjaxEvent(XmlElement eventInfo)
		{}

		//-----------------------------------------
		public bool NeedToGenerateHtmlWithServerControls
		{
			get { return false; }
		}
		
	}
}
