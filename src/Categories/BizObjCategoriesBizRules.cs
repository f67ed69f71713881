/*
 * Manages category sets, the categories inside them, and the matches that link business objects to
 * categories, all stored through named data requests on app.appData. The rules call each other
 * through context.RuleGroup rather than directly. Every change to an object's category matches
 * ends in refreshBizObjCategoryAssociatedListCache, which re-reads the object's categories and
 * rebuilds its cached "categoryListText". Category edits also stamp the owning set's dateUpdated.
 * Create-if-missing rules look up by natural keys first, so repeated calls return the stored row
 * instead of inserting again.
 */
using System;

using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;

using Alronia;

using Guid = Swaf.BGuid.Guid;

namespace Categories
{
   public class BizObjCategoriesBizRules : BaseBizRules
   {
      #region BizObjCategoryCategorySet methods

      #region category methods

      /// <summary>
      /// Returns an empty "Category" list rather than null when setId is null or the lookup yields
      /// nothing, so callers can iterate without checks.
      /// </summary>
      public IBizObjList getCategorySetCategories(IApplication app, IRuleContext context, Guid setId, bool hideCategoriesWithNoMatches)
      {
         IBizObjList cats = null;
         if (setId != null)
         {
            FlexiMap fiMap = new FlexiMap();
            fiMap.put("setId", setId);
            cats = app.appData.get("DA.Categories.GetCategorySetCategories", fiMap) as IBizObjList;
            // The fetched list goes into the same map under "_list" so the match-count request
            // works on those categories; the filter below reads each category's "matchCount".
            fiMap.put("_list", cats);
            app.appData.get("DA.Categories.GetBizObjCategoryMatchCounts", fiMap);
         }
         if (cats == null)
            cats = app.bizObjMgr.createList("Category");
         else
         {
            if (hideCategoriesWithNoMatches)
            {
               IBizObj cat;
               for (int idx = 0; idx < cats.numElements; idx++)
               {
                  cat = cats[idx];
                  // After removeAt the next item shifts into idx, so idx-- makes the loop look at
                  // that slot again. For counts [0,0,3], both zeros are removed and only the third
                  // category is kept.
                  if ((int) cat["matchCount"] == 0)
                     cats.removeAt(idx--);
               }
            }
         }
         return cats;
      }

      public string getDefaultOpenGraphCategoryName(IApplication app, IRuleContext context, Guid catId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["catId"] = catId;
         IBizObj obj = app.appData.get("DA.Categories.GetCategorySetDefaultOpenGraphNameFromCatId", fiMap) as IBizObj;
         string ret = null;
         if (obj != null)
            Cmn.IsEmpty(obj["defaultOpenGraphCategory"], ref ret);
         return ret;
      }

      public void updateCategorySetCategory(IApplication app, IRuleContext context, IBizObj categorySet, IBizObj category, bool fromRestore)
      {
         int rowsAffected = 0;
         // This is an update-then-insert. New categories skip the update. Existing ones that
         // update zero rows also fall through to the insert, so a category whose row is missing
         // gets re-created.
         if (!category.isNew)
            rowsAffected = (int)app.appData.get("DA.Categories.UpdateCategorySetCategory", category);
         if (rowsAffected == 0)
            app.appData.put("DA.Categories.AddNewCategorySetCategory", category);

         // A restore leaves the set's dateUpdated alone. Otherwise the set is stamped through the
         // rule group, using the category's categorySetId.
         if (!fromRestore)
            context.RuleGroup.execute(context, "updateCategorySetDateUpdated", category["categorySetId"]);
      }

      public void deleteCategorySetCategory(IApplication app, IRuleContext context, Guid categoryId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["id"] = categoryId;
         fiMap["dateUpdated"] = DateTime.UtcNow;
         // The set's date is stamped first, while the category still exists to resolve the set
         // from the category id. Its matches are then removed before the category row itself. The
         // map carries the same id under both "id" and "categoryId" for the different requests.
         app.appData.put("DA.Categories.UpdateCategorySetDateUpdatedFromCategoryId", fiMap);
         fiMap.put("categoryId", categoryId);
         int rowsAffected = (int)app.appData.get("DA.Categories.DeleteAllBizObjCategoryMatches", fiMap);
         rowsAffected = (int)app.appData.get("DA.Categories.DeleteCategorySetCategory", fiMap);
      }

      public IBizObj createNewCategorySetCategoryIfNotExist(IApplication app, IRuleContext context, Guid setId, string displayName, string keyword)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["setId"] = setId;
         fiMap["displayName"] = displayName;
         // The lookup uses only the set and displayName, so the keyword takes no part in matching.
         // An existing category is returned as stored, even if its keyword differs from the one
         // passed in.
         IBizObj cat = app.appData.get("DA.Categories.GetCategorySetCategoryFromDisplayName", fiMap) as IBizObj;
         if (cat == null)
         {
            cat = app.bizObjMgr.create("Category");
            cat["id"] = new Guid();
            cat["categorySetId"] = setId;
            cat["displayName"] = displayName;
            cat["keyword"] = keyword;
            int rowsAffected = (int)app.appData.get("DA.Categories.AddNewCategorySetCategory", cat);
         }
         return cat;
      }

      #endregion

      #region category set methods

      public IBizObjList getCategorySets(IApplication app, IRuleContext context, Guid companyId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["companyId"] = companyId;
         return app.appData.get("DA.Categories.GetCategorySets", fiMap) as IBizObjList;
      }

      public IBizObj getCategorySetDetailFromBizObjId(IApplication app, IRuleContext context, Guid bizObjId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         return app.appData.get("DA.Categories.GetCategorySetDetailFromBizObjId", fiMap) as IBizObj;
      }

      public void updateCategorySet(IApplication app, IRuleContext context, IBizObj categorySet, bool fromRestore)
      {
         // A companyId that the caller set explicitly is kept. Otherwise the set is assigned to
         // the active company.
         if (!categorySet.isDirty("companyId"))
            categorySet["companyId"] = ActiveCompanyId;
         if (!fromRestore || (DateTime)categorySet["dateUpdated"] == DateTime.MinValue) //Don't want to update the date if data is restored from an import. Or, only update if no valid value present.
            categorySet["dateUpdated"] = DateTime.UtcNow;
         int rowsAffected = 0;
         // This uses the same update-then-insert fallback as updateCategorySetCategory, keyed on
         // isNew and the rows affected.
         if (!categorySet.isNew)
            rowsAffected = (int)app.appData.get("DA.Categories.UpdateCategorySet", categorySet);
         if (rowsAffected == 0)
            app.appData.put("DA.Categories.AddNewCategorySet", categorySet);
      }

      public void updateCategorySetDateUpdated(IApplication app, IRuleContext context, Guid setId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["setId"] = setId;
         fiMap["dateUpdated"] = DateTime.UtcNow;
         app.appData.put("DA.Categories.UpdateCategorySetDateUpdated", fiMap);
      }

      public void deleteCategorySet(IApplication app, IRuleContext context, Guid setId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap.put("setId", setId);

         // delete keyword matches and keywords of the set and then delete the set itself
         int rowsAffected = (int)app.appData.get("DA.FilterSort.DeleteAllArticleKeywordMatchesForKeywordSet", fiMap);
         rowsAffected = (int)app.appData.get("DA.FilterSort.DeleteAllKeywordsforKeywordSet", fiMap);
         rowsAffected = (int)app.appData.get("DA.FilterSort.DeleteKeywordSet", fiMap);
      }


      public IBizObj createNewCategorySetIfNotExist(IApplication app, IRuleContext context, Guid bizObjId, string setName, bool autoPopuplate, string bizObjType)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap.put("name", setName);
         fiMap.put("bizObjId", bizObjId);
         // The set is identified by its name together with the owning bizObjId. The same name
         // under another object produces a separate set.
         IBizObj cat = app.appData.get("DA.Categories.GetCategorySetFromNameAndBizObjId", fiMap) as IBizObj;
         if (cat == null)
         {
            cat = app.bizObjMgr.create("CategorySet");
            cat["id"] = new Guid();
            cat["name"] = setName;
            cat["companyId"] = ActiveCompanyId;
            cat["autoPopulate"] = autoPopuplate;
            cat["associable.bizObjType"] = bizObjType;
            cat["bizObjId"] = bizObjId;
            cat["dateUpdated"] = DateTime.UtcNow;
            app.appData.put("DA.Categories.AddNewCategorySet", cat);
         }
         return cat;
      }

      #endregion

      #region Associated to object methods

      public IBizObjList getBizObjCategoryOptions(IApplication app, IRuleContext context, Guid bizObjId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         return app.appData.get("DA.Categories.GetBizObjCategoryOptions", fiMap) as IBizObjList;
      }

      public IBizObjList getBizObjCategorySetOptions(IApplication app, IRuleContext context, Guid bizObjId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         return app.appData.get("DA.Categories.GetBizObjCategorySetOptions", fiMap) as IBizObjList;
      }

      public Guid getBizObjCategoryIdFromName(IApplication app, IRuleContext context, object bizObjId, string treeName, string keyword)
      {
         // A string id is taken as a unique article title and resolved to an id with treeName
         // before the lookup. Any other value is passed through unchanged.
         if (bizObjId is string)
            bizObjId = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle", bizObjId, treeName).CallResults;

         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         fiMap["keyword"] = keyword;
         IBizObj ret = app.appData.get("DA.Categories.GetCategorySetCategoryFromBizObjIdAndKeyword", fiMap) as IBizObj;
         // Returns null when no category in the object's sets has that keyword.
         if (ret != null)
            return ret["id"] as Guid;
         else
            return null;
      }

      public IBizObjList getBizObjCategories(IApplication app, IRuleContext context, Guid bizObjId)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         return app.appData.get("DA.Categories.GetBizObjCategories", fiMap) as IBizObjList;
      }

      public void setBizObjCategories(IApplication app, IRuleContext context, Guid bizObjId, Guid setId, string categories)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         fiMap["setId"] = setId;
         // All of the object's matches in this set are removed first, so the comma list replaces
         // the set's matches rather than adding to them.
         int rowsAffected = (int)app.appData.get("DA.Categories.DeleteAllBizObjCategoryMatchesForCategorySet", fiMap);

         // Names are not trimmed. "Red, Blue" yields "Red" and " Blue", and an empty string yields
         // one empty name. Each name becomes a category with an empty keyword if it is missing.
         string[] cats = categories.Split(',');
         foreach (string cat in cats)
         {
            IBizObj bizCat = context.RuleGroup.execute(context, "createNewCategorySetCategoryIfNotExist", setId, cat, "").CallResults as IBizObj;
            if (bizCat != null)
            {
               // Each association also refreshes the object's cache. The call after the loop
               // refreshes it once more after all matches are written.
               context.RuleGroup.execute(context, "associateBizObjToCategory", bizObjId, bizCat["id"], false);
            }
         }

         context.RuleGroup.execute(context, "refreshBizObjCategoryAssociatedListCache", bizObjId);
      }

      public void updateBizObjCategories(IApplication app, IRuleContext context, Guid bizObjId, IBizObjList categoriesRemoved, IBizObjList categoriesAdded)
      {
         int rowsAffected = 0;
         // One map is reused, and only "categoryId" changes per item. Additions run before
         // removals, so a category that appears in both lists ends up unmatched. A null list is
         // skipped.
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         fiMap["fromAutoMatch"] = false;
         fiMap["dateUpdated"] = DateTime.UtcNow;
         IBizObj item;
         if (categoriesAdded != null)
         {
            foreach (IBizObj cat in categoriesAdded)
            {
               item = cat;
               fiMap["categoryId"] = item["id"];
               rowsAffected = (int)app.appData.get("DA.Categories.AddNewBizObjCategoryMatch", fiMap);
            }
         }

         if (categoriesRemoved != null)
         {
            foreach (IBizObj cat in categoriesRemoved)
            {
               item = cat;
               fiMap["categoryId"] = item["id"];
               rowsAffected = (int)app.appData.get("DA.Categories.DeleteBizObjCategoryMatch", fiMap);
            }
         }

         context.RuleGroup.execute(context, "refreshBizObjCategoryAssociatedListCache", bizObjId);
      }

      public void associateBizObjToCategory(IApplication app, IRuleContext context, Guid bizObjId, Guid categoryId, bool fromAutoMatch)
      {
         FlexiMap fiMap = new FlexiMap();
         fiMap["bizObjId"] = bizObjId;
         fiMap["categoryId"] = categoryId;
         fiMap["fromAutoMatch"] = fromAutoMatch;
         fiMap["dateUpdated"] = DateTime.UtcNow;
         int rowsAffected = (int)app.appData.get("DA.Categories.AddNewBizObjCategoryMatch", fiMap);

         context.RuleGroup.execute(context, "refreshBizObjCategoryAssociatedListCache", bizObjId);
      }

      public void updateCategoryBizObjMatch(IApplication app, IRuleContext context, IBizObj match, bool fromRestore)
      {
         if (!fromRestore || (DateTime)match["dateUpdated"] == DateTime.MinValue) //Don't want to update the date if data is restored from an import. Or, only update if no valid value present.
            match["dateUpdated"] = DateTime.UtcNow;
         // Restored matches are always written with the add request. No update path exists here.
         app.appData.put("DA.Categories.AddNewBizObjCategoryMatch", match);
      }

      public IBizObjList getCategoryAssociableTypes(IApplication app, IRuleContext context)
      {
         return app.bizObjMgr.createList("CategoryAssociable");
      }

      public IBizObj getCategoryAssociableTypeDetails(IApplication app, IRuleContext context, string bizObjType)
      {
         return null;
      }

      public string getCategorySetAssociableBizObjTemplate(IApplication app, IRuleContext context, IBizObj catSet, Privileges editPriv, string parentBPIds, string pageName)
      {
         string template = null;
         // Returns null unless the set has an associable type and the type-details rule returns an
         // object. In that case the result is the object's "associatedObjPickerTemplate".
         if (catSet != null && !Cmn.IsEmpty(catSet["associable.bizObjType"]))
         {
            IResults results = context.RuleGroup.execute(context, "getCategoryAssociableTypeDetails", catSet["associable.bizObjType"]);
            IBizObj catType = results.CallResults as IBizObj;
            if (catType != null)
               template = (string)catType["associatedObjPickerTemplate"];
         }

         return template;
      }

      public void refreshBizObjCategoryAssociatedListCache(IApplication app, IRuleContext context, Guid bizObjId)
      {
         IResults results = context.RuleGroup.execute(context, "getBizObjCategories", bizObjId);
         IBizObjList cats = results.CallResults as IBizObjList;
         // The object's category list is handed to the shared cache rule along with "name", the
         // field to read from each category, and "categoryListText", the cached field to fill.
         results = context.RuleGroup.execute(context, "updateAssociatedListCacheText", bizObjId, cats, "name", "categoryListText");
      }

      public void refreshAllCategoryAssociatedListCaches(IApplication app, IRuleContext context)
      {
         FlexiMap fiMap = new FlexiMap();
         // The request gets an empty map, and each returned object's KeyValue is used as the
         // bizObjId to refresh.
         IBizObjList ret = app.appData.get("DA.Categories.GetDistinctListOfBizObjsWithCategories", fiMap) as IBizObjList;
         foreach (IBizObj obj in ret)
            context.RuleGroup.execute(context, "refreshBizObjCategoryAssociatedListCache", obj.KeyValue);
      }

      #endregion

      #endregion
   }
}
