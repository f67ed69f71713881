using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Alronia.Gui.AspNet.Ajax;

namespace eCom.Gui.AspNet
{
	public partial class CheckOutPage : PelvotoBasePage
	{
	}
}
