/*
 * Business rules for saved filter and sort settings, which route all saves, deletes and lookups
 * through app.appData using string keys such as "DA.FilterSort.InsertFilterSortInfo". Writes
 * assign a business object or FlexiMap to a key, while reads index appData with a key plus a
 * FlexiMap of parameters. Each saved entry is tied to the current company or the current user
 * through "associatedId". Group definitions are read from a "filterSortOptions" map held in
 * appData, and field options are taken from those groups. Most failures surface as
 * FilterSortException, with the original exception kept as the inner one.
 */
using System;
using System.Collections.Generic;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BGuid;

using Alronia;

using Guid = Swaf.BGuid.Guid;

namespace FilterSort
{
    public class FilterSortBizRules : BaseBizRules
    {

        public void addUpdateFilterSortSave(IApplication app, IRuleContext context, IBizObj filterSort)
		{
			if (filterSort == null) throw new FilterSortException("error executing addUpdateFilterSortSave filterSort IBizObj is null");
			try
			{
                // The cast fails if "isCompanyLevel" is unset, and that failure is rethrown as
                // FilterSortException by the catch below.
                if ((bool)filterSort["isCompanyLevel"])
                    filterSort["associatedId"] = CurrentCompanyId;
                else
                    filterSort["associatedId"] = (Guid)CurrentUser["id"];

                if (filterSort.isNew)
                {
                    // The id is set before the insert key is assigned, so the stored record
                    // already carries it. Existing objects keep their id and go to the update key
                    // instead.
                    filterSort["id"] = new Guid();
                    app.appData["DA.FilterSort.InsertFilterSortInfo"] = filterSort;
                }
                else
                    app.appData["DA.FilterSort.UpdateFilterSortInfo"] = filterSort;
            }
			catch (Exception ex)
			{
                throw new FilterSortException("error executing addUpdateFilterSortSave", ex);
			}
            return;
            
        }

        public void deleteFilterSortSave(IApplication app, IRuleContext context, Guid id)
        {
            if (id == null) throw new FilterSortException("error executing deleteFilterSortSave filterSort IBizObj is null");
            try
            {
                FlexiMap flx = new FlexiMap();
                flx["id"] = id;
                // Only the id is passed to the delete key, wrapped in a FlexiMap.
                app.appData["DA.FilterSort.DeleteFilterSortInfo"] = flx;
            }
            catch (Exception ex)
            {
                throw new FilterSortException("error executing deleteFilterSortSave", ex);
            }
            return;

        }

        public IBizObjList getFilterSortSaves(IApplication app, IRuleContext context, String groupName)
		{
			try
			{
                FlexiMap flx = new FlexiMap();
                flx["groupName"] = groupName;
                // The query parameters carry both the user id and the company id, so the data
                // layer can match either kind of owner.
                flx["userId"] = CurrentUser["id"];
                flx["companyId"] = CurrentCompanyId;

                IBizObjList boList = (IBizObjList)app.appData["DA.FilterSort.GetFilterSortSaves", flx];

                // With no saved entries, the method adds one blank entry owned by the current
                // user, holding one empty filter option. Callers therefore get a non-empty list.
                if (boList.Count == 0)
                { 
                    IBizObj bo = boList.insertNew();
                    bo["associatedId"] = (Guid)CurrentUser["id"];
                    IBizObj bo2 = ((IBizObjList)bo["options.filterOptions"]).insertNew();
                }
                return boList;
			}
			catch (Exception ex)
			{
				throw new FilterSortException("error executing getFilterSortSaves", ex);
			}
            
        }

        public IBizObj getFilterSortSaveDetails(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap flx = new FlexiMap();
                flx["id"] = id;

                IBizObjList boList = (IBizObjList)app.appData["DA.FilterSort.GetFilterSortSaveDetails", flx];

                // The first match is returned, or null if the lookup found nothing.
                return boList.Count > 0 ? boList[0] : null;
            }
            catch (Exception ex)
            {
                throw new FilterSortException("error executing getFilterSortSaveDetails", ex);
            }

        }

        public IBizObj getFilterSortGroupDetails(IApplication app, IRuleContext context, String groupName)
		{
            //get from app data
            FlexiMap map = ((System.Collections.IDictionary)app.appData)["filterSortOptions"] as FlexiMap;
            if (map != null)
                return (IBizObj)map.get(groupName);

            return null;

        }
        public IBizObjList getFilterFieldOptions(IApplication app, IRuleContext context, String groupName)
        {
            IBizObj groupDetails = this.getFilterSortGroupDetails(app, context, groupName);

            // An unknown group name is an error here, even though the group lookup above simply
            // returns null for it.
            if (groupDetails == null) 
                throw new FilterSortException("Error executing getFilterFieldOptions unable to resolve groupName value");

            IBizObjList fieldDetails = (IBizObjList)groupDetails["fieldOptions"];

            return fieldDetails;
        }
        public IBizObjList getFilterFieldOptionsCriteria(IApplication app, IRuleContext context, String groupName, String fieldName)
        {
            return null;
        }

        public IBizObj getFilterSortFromId(IApplication app, IRuleContext context, object filterSortId)
        {
            IBizObj filterSort = null;

            if(filterSortId != null)
                filterSort = app.appData[filterSortId.ToString()] as IBizObj;

            return filterSort;
        }

    }
}
