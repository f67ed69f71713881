/*
 * Maintains the page URL remappings held in the active company's urlMappings list. Edits change
 * that list in place, and then the whole list is sent with the company id to a data request that
 * stores it.
 */
using System;
using Swaf;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using System.Web;

namespace Seo
{
  ///<summary>Page Url Mapping Business Rules</summary>
     public class PageUrlMappingBizRules : Alronia.BaseBizRules
    {
        /// <summary>
        /// Runs after company retrieval, passing the returned company to a data request that loads
        /// its page URLs. It returns null when the result is not a business object.
        /// </summary>
        public IBizObj postExtendsGetCompany(IApplication app, IRuleContext context, Object retVal, Object[] inputParams)
        {
            IBizObj comp = retVal as IBizObj;
            if (comp != null)
            {
                FlexiMap rp = new FlexiMap();
                rp["Company"] = comp;
                object urls = app.appData["DA.Seo.GetCompanyPageUrlsIntoCompany", rp];
            }
            return comp;
        }
        public IBizObjList getCompanyUrlRemappings(IApplication app, IRuleContext context)
        {
            IBizObjList lst = ActiveCompany["urlMappings"] as IBizObjList;
            // A clone is returned, so callers can change it without altering the active company's
            // list.
            return (lst as ICloneable).Clone() as IBizObjList;
        }
        public void updateCompanyUrlRemappings(IApplication app, IRuleContext context, IBizObj mapping)
        {
            IBizObjList lst = ActiveCompany["urlMappings"] as IBizObjList;
            // A known id has only mappedUrl and siteUrl copied, while an unknown id appends the
            // passed object itself.
            IBizObj match = lst.search("id", mapping["id"]);
            if (match != null)
            {
                match["mappedUrl"] = mapping["mappedUrl"];
                match["siteUrl"] = mapping["siteUrl"];
            }
            else
                lst.Add(mapping);
            lst.refresh();

            FlexiMap rp = new FlexiMap();
            rp["companyId"] = Alronia.BaseBizRules.ActiveCompanyId;
            rp["urlMappings"] = lst;
            int ra = (int)app.appData["DA.Seo.UpdateCompanyPageUrl", rp];
        }
        public void deleteCompanyUrlRemapping(IApplication app, IRuleContext context, Swaf.BGuid.Guid id)
        {
            IBizObjList lst = ActiveCompany["urlMappings"] as IBizObjList;
            // Only the first matching entry is removed, and when none matches the unchanged list
            // is still saved.
            for (int i = 0; i < lst.numElements; ++i)
                if (id.CompareTo(lst[i]["id"]) == 0)
                {
                    lst.removeAt(i);
                    break;
                }
            lst.refresh();

            FlexiMap rp = new FlexiMap();
            rp["companyId"] = Alronia.BaseBizRules.ActiveCompanyId;
            rp["urlMappings"] = lst;
            int ra = (int)app.appData["DA.Seo.UpdateCompanyPageUrl", rp];
        }
    }
}
