/*
 * Lists, saves and deletes meta tags for the active company through named data requests on
 * app.appData. Each public article rule and page rule forwards to one of three shared helpers. The
 * article rules pass a null page name, and the page rules pass a null article id, so each call
 * names only one owner. Every request carries ActiveCompanyId as companyId.
 */
using System;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Guid = Swaf.BGuid.Guid;

namespace Seo
{
  ///<summary>Meta tag business rules: the MetaTag items of the active company's articles (by article id)
  /// and pages (by page name), listed, saved and deleted for ArticleMetaTagBizProc and PageMetaTagBizProc.</summary>
    public class MetaTagBizRules : Alronia.BaseBizRules
    {
        public IBizObjList getArticleMetaTags(IApplication app, IRuleContext context, Guid articleId)
        {
            // Passes null for the page name; getPageMetaTags passes null for the article id
            // instead.
            return metaTags(app, articleId, null);
        }
        public IBizObjList getPageMetaTags(IApplication app, IRuleContext context, string pageName)
        {
            return metaTags(app, null, pageName);
        }
        public void updateArticleMetaTag(IApplication app, IRuleContext context, IBizObj metaTag, Guid articleId)
        {
            storeMetaTag(app, metaTag, articleId, null);
        }
        public void updatePageMetaTag(IApplication app, IRuleContext context, IBizObj metaTag, string pageName)
        {
            storeMetaTag(app, metaTag, null, pageName);
        }
        /// <summary>
        /// Both delete rules go through removeMetaTag with the tag id alone, so the article or page
        /// owner is not sent.
        /// </summary>
        public void deleteArticleMetaTag(IApplication app, IRuleContext context, Guid id)
        {
            removeMetaTag(app, id);
        }
        public void deletePageMetaTag(IApplication app, IRuleContext context, Guid id)
        {
            removeMetaTag(app, id);
        }

        protected static IBizObjList metaTags(IApplication app, Guid articleId, string pageName)
        {
            // Both owner keys are always set, and one of them is null.
            FlexiMap rp = new FlexiMap();
            rp["companyId"] = ActiveCompanyId;
            rp["articleId"] = articleId;
            rp["pageName"] = pageName;
            // The as cast gives null when the request result is not an IBizObjList.
            return app.appData["DA.Seo.GetMetaTags", rp] as IBizObjList;
        }
        /// <summary>Stores the tag in place of the one with its id, tied to the article or the page.</summary>
        protected static void storeMetaTag(IApplication app, IBizObj metaTag, Guid articleId, string pageName)
        {
            FlexiMap rp = new FlexiMap();
            // The whole tag bizobj is sent under one key, next to its owner and company.
            rp["metaTag"] = metaTag;
            rp["companyId"] = ActiveCompanyId;
            rp["articleId"] = articleId;
            rp["pageName"] = pageName;
            app.appData.put("DA.Seo.UpdateMetaTag", rp);
        }
        protected static void removeMetaTag(IApplication app, Guid id)
        {
            FlexiMap rp = new FlexiMap();
            // Only the tag id and the company id are sent.
            rp["id"] = id;
            rp["companyId"] = ActiveCompanyId;
            app.appData.put("DA.Seo.DeleteMetaTag", rp);
        }
    }
}
