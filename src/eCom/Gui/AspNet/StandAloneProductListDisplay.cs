/*
 * A product version of the stand-alone article list that adds button-text and price-format
 * settings, stored as macros, and fills in product defaults.
 */
using System.Web.UI;
using System.ComponentModel;
using Pelvoto;
using System.ComponentModel.Design;
using System.Web.SessionState;
using Swaf.BizObj;
using Swaf;
using Alronia.Gui.AspNet.Ajax;
using Swaf.Gui;
using Swaf.Gui.AspNet2;

namespace eCom.Gui.AspNet
{
	[Themeable(true)]
	[ParseChildren(true)]
	public class StandAloneProductListDisplay : Articles.Gui.AspNet.StandAloneArticleListDisplay
	{
		[Category("Appearance")]
		public string AddFirstButtonText
		{
			// Each setting lives in m_macros under its own key, for example PriceFormat under
			// "priceFormat".
			get{return (string)m_macros.get("addFirstTxt");}
			set{m_macros.put("addFirstTxt", value);}
		}
		
        [Category("Appearance")]
        public string UpdateButtonText
		{
			get{return (string)m_macros.get("updateTxt");}
			set{m_macros.put("updateTxt", value);}
		}
		
        [Category("Appearance")]
        public string PriceFormat
		{
			get{return (string)m_macros.get("priceFormat");}
			set{m_macros.put("priceFormat", value);}
		}

		
		protected override void setupMacros()
		{
			// NavLink is defaulted before base.setupMacros runs and the three settings below after
			// it; each default applies only while the value is still null.
			if(NavLink==null)NavLink="$CmpSetting(sitePath)$/products/$CalcArticleIds($mlpid$,$product.uniqueId$)$.aspx";
			base.setupMacros();
			if(AddFirstButtonText==null)AddFirstButtonText="Add To Cart";
			if(UpdateButtonText==null)UpdateButtonText="Update Quantity";
			if(PriceFormat==null)PriceFormat="_CmpCur";
		}
   	}
}
