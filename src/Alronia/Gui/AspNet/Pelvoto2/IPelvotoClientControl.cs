using Swaf.Gui;
using System.Xml;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	/// <summary>
	/// Contract for widgets that take part in Pelvoto AJAX updates: client state in and out, plus
	/// event handling.
	/// </summary>
	public interface IPelvotoClientControl : IWidget
	{
        bool CreateOnLoad { set; }
		void setState(XmlElement clientState);
		void getState(XmlElement clientState, string pageHtml);
        void processAjaxEvent(XmlElement eventInfo);
        bool NeedToGenerateHtmlWithServerControls { get; }
	}
}
