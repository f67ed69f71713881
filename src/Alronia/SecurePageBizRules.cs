using System;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace Alronia
{
	/// <summary>
	/// The pages a company lists as secure (table SecurePages), which the pages and the request
	/// handler link to over https.
	/// </summary>
	public class SecurePageBizRules : BaseBizRules
	{
		public bool isSecurePage(IApplication app, IRuleContext context, string pageName)
		{
			FlexiMap rp = new FlexiMap();
			// The company id always comes from the active company, so each lookup is limited to
			// its rows.
			rp["companyId"] = ActiveCompanyId;
			rp["pageName"] = pageName;
			return app.appData.get("DA.Alronia.GetSecurePageFromPageName", rp) != null;
		}

		public IBizObjList getSecurePages(IApplication app, IRuleContext context)
		{
			FlexiMap rp = new FlexiMap();
			rp["companyId"] = ActiveCompanyId;
			return app.appData.get("DA.Alronia.GetCompanySecurePages", rp) as IBizObjList;
		}

		public void updateSecurePage(IApplication app, IRuleContext context, IBizObj page)
		{
			// Overwrites any company id the caller set, so a page is saved only under the active
			// company.
			page.put("companyId", ActiveCompanyId);
			if (page.isNew)
				app.appData.put("DA.Alronia.AddSecurePage", page);
			else
				app.appData.put("DA.Alronia.UpdateSecurePage", page);
		}

		public void deleteSecurePage(IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
		{
			FlexiMap rp = new FlexiMap();
			rp["id"] = id;
			// The delete is limited to the active company as well as the id.
			rp["companyId"] = ActiveCompanyId;
			app.appData.put("DA.Alronia.DeleteSecurePage", rp);
		}
	}
}
