using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Swaf;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

using Alronia.Gui.AspNet.Ajax;

namespace Articles.Gui.AspNet
{
    //------------------------------------
    [ParseChildren(false)]
	public class ArticleParentTrail : Alronia.Gui.AspNet.Ajax.ComplexBizObjListDisplay
	{
		//-------------------------------------------------------------------------
		public ArticleParentTrail() : base()
		{
		}

		//-------------------------------------------------------------------------
		public ArticleParentTrail(ActiveWidget widget) : base(widget)
		{
		}
	}
}
