using System;
using System.Collections;
using Swaf;
using Swaf.Resource;

namespace Articles {

	//This macro is used to determine the article Id. Used in resource xml files:
	//eg. <Menu.ProductInfoIds>Zone.Pid_{xpath:MenuInfo:ProductId}.ArticlesTab.Info</Menu.ProductInfoIds>
	public class ArticleIdsMacro: IMacro {
		public ArticleIdsMacro(string regname) { }

		#region IMacro methods
		public string calcValue(string macroName, string macroParams, IDictionary workset) {
			// Expects exactly two comma-separated resource ids; any other count returns the
			// parameters unchanged.
			string[] ids = macroParams.Split(',');
			if (ids.Length == 2) {
				string id1 = Application.currentApp.resMgr.resolve(ids[0]);
				string id2 = Application.currentApp.resMgr.resolve(ids[1]);
				// When both ids resolve to the same value only the first id is returned, so no
				// combined id is built.
				if (id1.CompareTo(id2) == 0)
					return ids[0];

				// An empty first resolution falls back to the second id alone; otherwise both are
				// joined as "a_b".
				if (Cmn.IsEmpty(id1))
					return ids[1];
				return ids[0] + "_" + ids[1];
			}
			return macroParams;
		}
		#endregion
	}
}
