using System;
using System.Collections;
using Swaf;
using Swaf.Resource;
using Swaf.Container;

namespace Articles {
	//---------------------------------------------------------------------------------------
	//This macro is used to determine the article Id using a unique reference to the article.
	//used in the resource files:
	//<macro name="ArticleUniqueId" class="Articles.ArticleUniqueId" />
	//-----------------
	//<Menu.ProductInfoId>Zone.Pid_{xpath:zoneInfo:PageProductId}.ArticlesTab.Info</Menu.ProductInfoId>
	//-----------------
	public class ArticleUniqueId : IMacro {
		public ArticleUniqueId(string regname) { }

		#region IMacro methods
		public string calcValue(string macroName, string macroParams, IDictionary workset) {
			string[] refInfo = macroParams.Split(',');
			// Needs exactly three comma-separated parts; anything else is returned as given.
			if (refInfo.Length != 3)
				return macroParams;

			// The first two parts are concatenated without a separator, and the same string is
			// passed as the rule's title argument.
			string txtId = refInfo[0] + refInfo[1];
			IResults rslts = Application.currentApp.ruleMgr.execute("getArticleIdFromUniqueTitle", refInfo[0] + refInfo[1], refInfo[2]);
			// Any non-null rule result counts as found and yields the joined id; otherwise only
			// the first part is returned.
			if (rslts.CallResults != null)
				return txtId;

			return refInfo[0];
		}
		#endregion
	}
}
