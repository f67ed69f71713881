/*
 * Extends the category rules so that contact types can be linked to category sets. Post-extension
 * hooks add a Contact Type entry to the list of associable types and answer detail lookups for
 * that type. After a contact is saved, they also clear its earlier category matches for each
 * auto-populating set tied to the contact's type. Each hook receives the wrapped rule's return
 * value and reads its own arguments from inputParams, starting at index 2.
 */
using System;
using Swaf;
using Swaf.BGuid;
using Swaf.Xml;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;

namespace Contacts {
	public class ContactCategoryBizRules : Alronia.BaseBizRules {
		public IBizObjList postExtendsGetContactCategoryAssociableTypes(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			// If the wrapped rule's result is not a list, null is passed on and nothing is added.
			IBizObjList bizObjs = returnValue as IBizObjList;
			if (bizObjs != null)
				bizObjs.Add(createContactCatagoryAssociableType(app));
			return bizObjs;
		}

		/// <summary>
		/// Builds the single description of the contact type that both the list hook and the
		/// details hook return, so the two stay in step.
		/// </summary>
		protected IBizObj createContactCatagoryAssociableType(IApplication app) {
			IBizObj bizObj = app.bizObjMgr.create("CategoryAssociable");
			bizObj.put("bizObjType", "ContactType");
			bizObj.put("displayName", "Contact Type");
			bizObj.put("associatedObjPickerTemplate", "Contacts.Gui.AspNet.ContactCategorySetRWDisplay");
			return bizObj;
		}

		public IBizObj postExtendsContactgetCategoryAssociableTypeDetails(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			string bizObjType = inputParams[2] as string;

			// Only the ContactType key is answered here; any other type passes the wrapped rule's
			// result through. A null bizObjType would throw at CompareTo.
			if (bizObjType.CompareTo("ContactType") == 0)
				return createContactCatagoryAssociableType(app);
			return returnValue as IBizObj;
		}

		public void postExtendsContactupdateCategorySetCategory(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			IBizObj category = inputParams[2] as IBizObj;
			IBizObj oldAssociableBizObj = inputParams[3] as IBizObj;
			Swaf.BGuid.Guid oldSetId = category.get("bizObjId") as Swaf.BGuid.Guid;
			if (Cmn.IsTrue(category.get("autoPopulate")) && "ContactType".CompareTo(category.get("associable.bizObjType")) == 0) {
			}
		}

		public IBizObj getFilterSortCriteriaFromSearchTerm(IApplication app, IRuleContext context, string keyword, bool onlyCatagories) {
			// Returns a new filter with filterIsAnd set to false, with nothing else filled in.
			IBizObj filter = app.bizObjMgr.create("FilterSortOptions");
			filter.put("filterIsAnd", false);
			return filter;
		}

		public void postExtendsContactupdateContact(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			IBizObj contact = inputParams[2] as IBizObj;
			// Category sets are looked up by the contact's type id, so only sets tied to that type
			// are visited.
			IResults rslts = context.RuleGroup.execute("getBizObjCategorySetOptions", contact.get("type.id"));
			IBizObjList sets = rslts.CallResults as IBizObjList;
			if (sets != null && sets.numElements > 0) {
				FlexiMap filter = new FlexiMap();
				filter["bizObjId"] = contact.get("id");
				// The same map is reused for each set: bizObjId and onlyAutoMatch stay fixed, and
				// only setId is replaced before each delete.
				filter["onlyAutoMatch"] = true;
				foreach (IBizObj set in sets) {
					if (Cmn.IsTrue(set.get("autoPopulate"))) {
						// Matches are cleared one set at a time, before that set's categories are
						// fetched; sets that are not auto-populating are left untouched.
						filter["setId"] = set.get("id");
						//delete previous matches
						int numDeleted = (int)(app.appData.get(@"DA.Categories.DeleteAllBizObjCategoryMatchesForCategorySet", filter));

						rslts = context.RuleGroup.execute("getCategorySetCategories", set.get("id"));
						IBizObjList categories = rslts.CallResults as IBizObjList;
						if (categories != null) {
							foreach (IBizObj category in categories) {
							}//end foreach
						}
					}//end if
				}
			}//end if
		}
	}
}
