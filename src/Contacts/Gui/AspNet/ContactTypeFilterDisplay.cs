using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Swaf.BizObj;

using Alronia;
using Alronia.Gui;
using Alronia.Gui.AspNet;

namespace Contacts.Gui.AspNet
{
	//----------------------------------------------
	public class ContactTypeFilterDisplay
	{
	} 
}
