/*
 * Makes Article a category-associable type and keeps automatic article-category matches current.
 * The associable-type hooks add or return one Article descriptor from a shared helper. Updating a
 * category in an auto-populating Article set rebuilds that category's matches from a keyword
 * full-text search. Updating an article rebuilds its matches in each auto-populating set by
 * checking each category keyword as a substring of the article's text.
 */
using System;
using System.Xml.XPath;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace Articles
{
   public class ArticleCategoryBizRules :  BaseBizRules
   {
      /// <summary>
      /// If the original result is a list, the Article descriptor is added to it; any other or null
      /// result comes back as null.
      /// </summary>
      public IBizObjList postExtendsGetArticleCategoryAssociableTypes(
         IApplication app,
         IRuleContext context,
         Object returnValue,
         Object [] inputParams)
      {
         IBizObjList associableList = returnValue as IBizObjList;
         if (associableList != null)
            associableList.Add(createArticleCatagoryAssociableType(app));
         return associableList;
      }

      /// <summary>
      /// Builds a new CategoryAssociable naming the Article type, its display name and the GUI
      /// template used to pick associated articles.
      /// </summary>
      protected IBizObj createArticleCatagoryAssociableType(IApplication app)
      {
         IBizObj associable = app.bizObjMgr.create("CategoryAssociable");

         associable.put("bizObjType", "Article");
         associable.put("displayName", "Article");
         associable.put("associatedObjPickerTemplate", "Articles.Gui.AspNet.ArticleCategorySetRWDisplay");

         return associable;
      }

      public IBizObj postExtendsArticlegetCategoryAssociableTypeDetails(
         IApplication app,
         IRuleContext context,
         Object returnValue,
         Object[] inputParams)
      {
         String associableName = inputParams[2] as String;

         // Only the name "Article" replaces the original result with a fresh descriptor; any other
         // name passes the original result through.
         if (associableName.CompareTo("Article") == 0)
            return createArticleCatagoryAssociableType(app);

         return returnValue as IBizObj;
      }

      public void postExtendsArticleupdateCategorySetCategory(
         IApplication app,
         IRuleContext context,
         Object returnValue,
         Object [] inputParams)
      {
         IBizObj categorySet = inputParams[2] as IBizObj;
         IBizObj category = inputParams[3] as IBizObj;
         Guid categoryId = categorySet.get("bizObjId") as Guid;

         // Nothing happens unless the set auto-populates and its associable type is Article.
         if (Cmn.IsTrue(categorySet.get("autoPopulate")) && "Article".CompareTo(categorySet.get("associable.bizObjType")) == 0)
         {
            // Earlier automatic matches for this category are deleted first, so after the rebuild
            // only articles found by the current keyword stay auto-matched.
            FlexiMap deleteAllMatchParams = new FlexiMap();

             deleteAllMatchParams.put("categoryId", category.get("id"));
             deleteAllMatchParams.put(
                "onlyAutoMatch",
                true);

             app.appData.@get("DA.Categories.DeleteAllBizObjCategoryMatches", deleteAllMatchParams);

             FlexiMap articleCriteria = new FlexiMap();

             articleCriteria.put("parentId", categoryId);
             articleCriteria.put("listDetailLevel", DetailLevel.idOnly);
             articleCriteria.put("includeSelf", false);
             articleCriteria.put("entireTree", true);
             
             // The category keyword is turned into OR-ed full-text filters, which narrow
             // getArticles to articles under the set's bizObjId.
             IResults results =
                context.RuleGroup.execute(
                   context,
                   "getArticles",
                   articleCriteria,
                   getArticleFilterSortCriteriaFromSearchTerm(app, context, (string)category.get("keyword"), false));

              IBizObjList articles = results.CallResults as IBizObjList;

              // The delete map is reused for the inserts: categoryId and onlyAutoMatch stay,
              // fromAutoMatch is added, and bizObjId is overwritten for each article.
              deleteAllMatchParams.put("fromAutoMatch", true);

              if (articles != null)
              {
                  foreach (IBizObj article in articles)
                  {
                      deleteAllMatchParams.put("bizObjId", article.get("id"));

                      app.appData.put("DA.Categories.AddNewBizObjCategoryMatch", deleteAllMatchParams);
                  }
              }
         }
      }

      /// <summary>
      /// Example: keyword "news, sports" gives fts filters "news" and " sports", because the pieces
      /// are not trimmed, and filterIsAnd false makes them alternatives; onlyCatagories adds an
      /// a.metaType = -Department filter under the same OR setting.
      /// </summary>
      public IBizObj getArticleFilterSortCriteriaFromSearchTerm(IApplication app, IRuleContext context, String keyword, bool onlyCatagories)
      {
         IBizObj filterSortCriteria = app.bizObjMgr.create("FilterSortOptions");
         filterSortCriteria.put(
            "filterIsAnd",
            false);

         IBizObjList filter = filterSortCriteria.get("filterOptions") as IBizObjList;

         String[] terms = keyword.Split(',');

         foreach (String term in terms)
         {
             // Empty pieces, such as those from a doubled or trailing comma, add no filter.
             if (!Cmn.IsEmpty(term))
             {
                 IBizObj filterTerm = filter.insertNew();

                 filterTerm.put("criteria", "fts");
                 filterTerm.put("value", term);
             }
         }

         if (onlyCatagories)
         {
             IBizObj filterTerm = filter.insertNew();
             filterTerm.put("field", "a.metaType");
             filterTerm.put("criteria", "=");
             filterTerm.put("value", "-Department");
        }

         return filterSortCriteria;
      }

      /// <summary>
      /// The updated article is inputParams[2]; its id selects the category sets, and the match
      /// rebuild runs once per auto-populating set.
      /// </summary>
      public void postExtendsArticleupdateArticle(
         IApplication app,
         IRuleContext context,
         Object returnValue,
         Object [] inputParams)
      {
         IBizObj bizObj = inputParams[2] as IBizObj;

         IResults catagorySetResults = context.RuleGroup.execute(
            "getBizObjCategorySetOptions",
            bizObj.get("id"));

         IBizObjList catagorySets = catagorySetResults.CallResults as IBizObjList;

         // An empty or non-list result leaves the article's matches untouched.
         if (catagorySets != null && catagorySets.numElements > 0)
         {
            FlexiMap filter = new FlexiMap();

            filter["bizObjId"] = bizObj.get("id");
            filter["onlyAutoMatch"] = true;
            
            foreach(IBizObj catagorySet in catagorySets)
            {
               if (Cmn.IsTrue(catagorySet.get("autoPopulate")))
               {
                  // The filter keeps bizObjId and onlyAutoMatch for all sets, so each pass clears
                  // only this article's automatic matches in the current set.
                  filter["setId"] = catagorySet.get("id");
               
                  app.appData.@get(
                     "DA.Categories.DeleteAllBizObjCategoryMatchesForCategorySet",
                     filter);
            
                  IResults categorySetResults = context.RuleGroup.execute(
                     "getCategorySetCategories",
                     catagorySet.get("id"),
                     false);

                  IBizObjList categories = categorySetResults.CallResults as IBizObjList;

                  if (categories != null)
                  {
                     foreach(IBizObj category in categories)
                     {
                        string keyword = (string)category.get("keyword");

                        // The keyword is tested whole with a case-sensitive IndexOf and is not
                        // split on commas: keyword "Car" matches a title "Carpet" but not "car".
                        if (!Cmn.IsEmpty(keyword) &&
                        (((string)bizObj.get("title")).IndexOf(keyword) != -1 ||
                        ((string)bizObj.get("summary")).IndexOf(keyword) != -1 ||
                        ((string)bizObj.get("body")).IndexOf(keyword) != -1 ||
                        ((string)bizObj.get("baseCaption")).IndexOf(keyword) != -1)) 
                        {
                           context.RuleGroup.execute(
                              "associateBizObjToCategory",
                              bizObj.get("id"),
                              category.get("id"),
                              true);
                        }
                     }
                  }
               }
            }
         }
      }
      
   }
}
