/*
 * Carries the product and sales-order business rules for the store. Most rules fill a FlexiMap and
 * pass it to a named data call through the app.appData indexer, or run other rules by name through
 * context.RuleGroup.execute or app.ruleMgr.execute. The rules chain into one another: getProducts
 * returns a paged virtual list that calls getChunkOfProducts, and updateSalesOrderItem creates a
 * cart through createNewUserShoppingCart, updateSalesOrder and generateOrderNumber when no order
 * exists. The current order id is shared through session data under "CurrentOrderId", and order
 * statuses are article ids looked up by unique title. Failures in most public rules are rethrown
 * wrapped in eComException.
 */
using System;
using System.IO;

using System.IO;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Gui;
using Swaf.Logging;
using Swaf.Resource;

using System.IO;
using Swaf.BGuid;
using System.Collections.Generic;
using Alronia;
using Swaf.Config;
using Swaf.Security;
using Articles;
using Guid = Swaf.BGuid.Guid;

namespace eCom
{
	public partial class eComBizRules : BaseBizRules
	{
        /// <summary>
        /// Queries the article data for the active company with the fixed uniqueId "eComSysStore".
        /// The `as` cast returns null when the data call gives back anything other than a list.
        /// </summary>
        public IBizObjList getAllCompanyProductArticlesForParent(IApplication app, IRuleContext context)
        {
            FlexiMap input = new FlexiMap();
            input["companyId"] = ActiveCompanyId;
            input["uniqueId"] = "eComSysStore";
            return app.appData["DA.Articles.GetAllCompanyArticleIdTitle", input] as IBizObjList;
		}

		/// <summary>
		/// Reads a list already held in appData under this key, with no query input. The result is
		/// null if the stored entry is missing or is not an IBizObjList.
		/// </summary>
		public IBizObjList getEComProductTypes(IApplication app, IRuleContext context)
		{
			return app.appData["ArticleMetaTypeEComProductTypes"] as IBizObjList;
		}
        
        /// <summary>
        /// Gets the children of "eComStatus" through the getArticles rule, at id-and-title detail
        /// and with no filter. It then removes the entry whose uniqueTitle is
        /// "ecom_sysStatus_Open", so the returned list holds every status except Open.
        /// </summary>
        public IBizObjList getEComStatusArticles(IApplication app, IRuleContext context)
        {
            try
            {
                IMap map = new FlexiMap();
                map.put("parentId", "eComStatus");
                map.put("listDetailLevel", DetailLevel.idAndTitle);
                IBizObj filter = null;
                IResults results = app.ruleMgr.execute(context, "getArticles", map, filter);
                IBizObjList busObjLi = results.CallResults as IBizObjList;
                if (busObjLi != null)
                {
                    // Only the first match is removed, and the loop stops right after the removal,
                    // so enumeration never goes on over a list that has just changed.
                    foreach (IBizObj busObj in busObjLi)
                        if ("ecom_sysStatus_Open".CompareTo(busObj["uniqueTitle"]) == 0)
                        {
                            busObjLi.Remove(busObj);
                            break;
                        }
                }
                return busObjLi;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the getArticles call, reaches the caller nested
                // inside an eComException.
                throw new eComException("error executing getEComStatusArticles.", ex);
            }
        }

		//  Method: updateProduct ******************************************************************************
		public void updateProduct(IApplication app, IRuleContext context, IBizObj product)
		{
			// Saves a product in a fixed order: fill derived fields, apply option-product naming,
			// add or update the product row, run updateArticle on the same object, then run the
			// follow-up for departments or options. A null product raises BaseException, and the
			// catch below rewraps it in eComException.
			try
			{
				int result = 0;

				if (product == null)
					throw new BaseException("Must provide product when calling updateProduct");

				// Example of the specialSearchTerms rule: partId "A12" and manufacturerPartId "X9"
				// give "A12 X9". With only partId set, null concatenates as empty text, giving
				// "A12 ". When both are empty the field becomes "".
				string pPartId = (string)product["partId"];
				string mftrPartId = (string)product["manufacturerPartId"];
				// update the specialSearchTerms fields, for searching
				if ((Cmn.IsEmpty(pPartId)) && (Cmn.IsEmpty(mftrPartId)))
					product["specialSearchTerms"] = "";
				else product["specialSearchTerms"] = (pPartId + " " + mftrPartId);
				// Products that are saved without a tree go into "eComProd", the tree that the
				// product queries in this class read from.
				if (Cmn.IsEmpty(product["treeName"]))
					product["treeName"] = "eComProd";
                // The active company is used only when the product has no companyId. An existing
                // value is kept.
                if (product["companyId"] == null)
                    product["companyId"] = ActiveCompanyId;

                // Passing false means the option naming is applied to the object that is about to
                // be saved, and the updateProduct rule is not run again from inside this save.
                setupOptionProduction(app, context, product, false);

                // The (Guid) cast throws when the field holds a value of another type. An empty
                // Guid is stored as null rather than as the empty value.
                var oProductUserFormId = (Guid)product["userFormId"];
                if (Guid.Empty.CompareTo( oProductUserFormId ) == 0)
                    product["userFormId"] = null;

                // isNew selects the AddProduct or the UpdateProduct data call. Either call's int
                // result is overwritten later, or is left unused when neither follow-up branch
                // runs.
                if (product.isNew)
                    result = (int)app.appData["DA.eCom.AddProduct", product];
                else
                    result = (int)app.appData["DA.eCom.UpdateProduct", product];
                    
				// The product object is also passed to the updateArticle rule, so its article
				// fields are saved after the product row has been written.
				context.RuleGroup.execute(context, "updateArticle", product);

                // Saving a "-Department" product refreshes the catalog unique id. An "-Options"
                // product whose userFormId changed pushes that form to its child options. Here the
                // int returned by the data call is the count that the log line reports.
                if ("-Department".CompareTo(product["suggestedDisplayType"]) == 0)
                    context.RuleGroup.execute("refreshProductCatalogUniqueId");
                else if ("-Options".CompareTo(product["suggestedDisplayType"]) == 0 
                    && product.isDirty("userFormId"))
                {
                    result = (int)app.appData["DA.eCom.UpdateOptionsProductUserForm", product];
                    app.Log.println(Swaf.Logging.LoggingLevels.Critical,
                        "Options product '{0}' user form {1} set on {2} child options",
                        product["title"], product["userFormId"], result);
                }
			}
			catch (Exception ex)
			{
				throw new eComException("error executing updateProduct.", ex);
			}
		}

        // converted in to a method since has to happen from two different places in addShoppingCartItem, and updateProduct
        protected void setupOptionProduction(IApplication app, IRuleContext context, IBizObj product, bool doUpdate)
        {
            // Only products whose suggestedDisplayType is "-Option" are changed. A null
            // suggestedDisplayType makes CompareTo throw.
            string suggestedDisplayType = (string)product["suggestedDisplayType"];
            if (suggestedDisplayType.CompareTo("-Option") == 0)
            {
                // Loads the parent product at id-and-title detail, with no translation and no
                // view-count increment, and with stripLeading true, through the getProductDetail
                // rule.
                IResults result = context.RuleGroup.execute(context, "getProductDetail",
                    product["parentId"], product["treeName"], false, DetailLevel.idAndTitle, false, true);
                IBizObj parentDetail = result.CallResults as IBizObj;
                if (parentDetail != null)
                {
                    string shortTitle = (string)product["calculatedShortTitle"];
                    // Example: a parent whose calculatedShortTitle is "Shirt" and an option whose
                    // calculatedShortTitle is "Red" give shortTitle "Red" and title "Shirt - Red".
                    // readMoreJump becomes "/ProductOptions/<parent uniqueId>.aspx". If the parent
                    // is not found, nothing is changed.
                    string title = string.Format("{0} - {1}", (string)parentDetail["calculatedShortTitle"], shortTitle);
                    product["shortTitle"] = shortTitle;
                    product["title"] = title;
                    product["readMoreJump"] = string.Format("/ProductOptions/{0}.aspx", parentDetail["uniqueId"]);
                    // With doUpdate true, the renamed product is saved through the updateProduct
                    // rule. That rule itself calls this method with false.
                    if (doUpdate)
                        context.RuleGroup.execute(context, "updateProduct", product);
                }
            }
        }

		/// <summary>
		/// Runs a full-text search over the whole subtree under pid through the getProducts rule,
		/// at id-and-title detail. The result is null when the rule returns no list.
		/// </summary>
		public IBizObjList searchCompanyProductsWithParent(IApplication app, IRuleContext context, object pid, string searchString)
		{
			IMap map = new FlexiMap();
			map["fullTextSearch"] = searchString;
			map["parentId"] = pid;
			map["listDetailLevel"] = DetailLevel.idAndTitle;
			map["entireTree"] = true;
			IResults results = context.RuleGroup.execute(context, "getProducts", map, null);
			return results.CallResults as IBizObjList;
		}

		/// <summary>
		/// Same search as searchCompanyProductsWithParent, but with a null parentId. getProducts
		/// leaves a null parentId as it is.
		/// </summary>
		public IBizObjList searchCompanyProducts(IApplication app, IRuleContext context, string searchString)
		{
			IMap map = new FlexiMap();
			map["fullTextSearch"] = searchString;
			map["parentId"] = null;
			map["listDetailLevel"] = DetailLevel.idAndTitle;
			map["entireTree"] = true;
			IResults results = context.RuleGroup.execute(context, "getProducts", map, null);
			return results.CallResults as IBizObjList;
		}

        /// <summary>
        /// A direct data query rather than a rule call. It returns at most 10 rows and only
        /// products of the two parent display types, "-Department" and "-Options", so the result
        /// can serve as parent choices.
        /// </summary>
        public IBizObjList searchCompanyProductsForParent(IApplication app, IRuleContext context, string searchString)
        {
            FlexiMap input = new FlexiMap();
            input["companyId"] = ActiveCompanyId;
            input["treeName"] = "eComProd";
            input["search"] = searchString;
            input["stripLeading"] = true;
            input["maxRows"] = 10;
            input["suggestedDisplayType"] = "-Department";
            input["suggestedDisplayType2"] = "-Options";
            return app.appData["DA.Articles.SearchForCompanyArticleIdTitle", input] as IBizObjList;
        }

		/// <summary>
		/// The direct cast throws if the data call returns something other than a list. The appData
		/// "ArticleParentDropDown-Root" entry is placed at index 0 so the root choice comes first.
		/// </summary>
		public IBizObjList getProductsForChildParentChoice(IApplication app, IRuleContext context)
		{
			FlexiMap input = new FlexiMap();
			input["companyId"] = ActiveCompanyId;
			input["treeName"] = "eComProd";
			IBizObjList parentListForChildChoice = (IBizObjList)app.appData["DA.eCom.GetParentTypeProductIdTitle", input];
			parentListForChildChoice.Insert(0, (IBizObj)app.appData["ArticleParentDropDown-Root"]);
			return parentListForChildChoice;
		}

        /// <summary>
        /// Normalises the caller's info map in place and then returns a paged virtual list rather
        /// than loaded rows. The list fetches pages through getChunkOfProducts and its total
        /// through getArticleCount, handing each the array {info, criteria}. Callers therefore see
        /// their map changed, with companyId, parentId and other keys rewritten.
        /// </summary>
        public IBizObjList getProducts(IApplication app, IRuleContext context, INameAddressSupport info, IBizObj criteria)
        {
            IResults results = null;
      try
      {
         // A stored filter/sort named by filterSortId replaces the criteria argument only when the
         // lookup returns a business object. Otherwise the passed criteria is kept.
         if (!Cmn.IsEmpty( info.get("filterSortId") ))
         {
        results = context.RuleGroup.execute(context, "getFilterSortFromId", info.get("filterSortId"));
        if (results.CallResults is IBizObj)
          criteria = (IBizObj)results.CallResults;
         }

         info.put("includeECom", true);
         info.put("BizObjType","eComProduct");
         if (Cmn.IsEmpty(info.get("objectTreeName")))
         {
            info.put("objectTreeName", "eComProd");
         }

         // A detail level given as text, such as "idAndTitle", is turned into the DetailLevel
         // enum. Enum.Parse throws on a name that is not a member.
         if (info.get("listDetailLevel") is string)
         {
            info.put("listDetailLevel", System.Enum.Parse(typeof(DetailLevel), (string)info.get("listDetailLevel")));
         }
         // companyId is always overwritten with the active company, whatever the caller passed.
         info.put("companyId", ActiveCompanyId );

            // parentId
            Guid parentGuid = info.get("parentId") as Guid;
            string parentString = info.get("parentId") as string;
            if (parentGuid == null)
                parentGuid = Guid.TryParse(parentString);

            if (parentGuid != null)
                info.put("parentId", parentGuid);
            // tried given title
            else if (!Cmn.IsEmpty(parentString))
            {
                // The assignment inside the call stores the looked-up id in info and also keeps it
                // in parentGuid for the null check that follows.
                info.put("parentId", parentGuid = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle",
                    parentString, "eComProd").CallResults as Guid);
                if (parentGuid == null)
			       return app.bizObjMgr.createList("Article");
            }

            // A keyword becomes a categoryId under the resolved parent. When the lookup does not
            // return a Guid, Guid.Empty is stored instead.
            object keyword = info.get("keyword");
         if ( !Cmn.IsEmpty(keyword))
         {
            results = context.RuleGroup.execute(context, "getBizObjCategoryIdFromName", info.get("parentId"),
                     "eComProd", keyword);
            if (!(results.CallResults is Guid))
                info.put("categoryId", Guid.Empty);
            else
                info.put("categoryId" , results.CallResults);
         }

                string BizObjType = "eComProduct";
                // The page size defaults to 25. int.TryParse sets pageSize to 0 when the text does
                // not parse, for example "abc". A null pageSize entry throws at ToString.
                int pageSize = 25;
                if (info.containsField("pageSize"))
                {
                    int.TryParse(info.get("pageSize").ToString(), out pageSize);
                }
                bool isPaging = false;
                // isPaging is written back as true only when the caller's value is truthy.
                // Otherwise the entry is left as given.
                if (Cmn.IsTrue(info.get("isPaging")))
                    info.put("isPaging", isPaging = true);

                string fullTextSearch = info.get("fullTextSearch") as string;
                // Non-empty search text is passed through
                // FullTextSearchHelper.checkForProperSearch before it is stored back into info.
                if (!Cmn.IsEmpty(fullTextSearch))
                    info.put("fullTextSearch", FullTextSearchHelper.checkForProperSearch(fullTextSearch));

                // The array {info, criteria} is passed after pageSize and currentPage when the
                // list calls its chunk rule, which matches the parameter order of
                // getChunkOfProducts.
                IBizObjList resultList = new Swaf.BizObj.Virtual.SimpleVirtualBizObjList(BizObjType,
                    "getChunkOfProducts", "getArticleCount", pageSize, new object[] { info, criteria });
                int count = resultList.numElements;

            return resultList;
        }
        catch (Exception ex)
        {
            throw new eComException("error executing getProducts.", ex);
        }
        }

        /// <summary>
        /// Lists only the direct children of parentId, excluding the parent itself. The search
        /// filter is added only when search is not empty.
        /// </summary>
        public IBizObjList getProductsForForm(IApplication app, IRuleContext context, string parentId, string search)
        {
            IMap args = new FlexiMap();
            args["parentId"] = parentId;
            args["entireTree"] = false;
            args["includeSelf"] = false;
            args["listDetailLevel"] = DetailLevel.idAndTitle;
            if (!Cmn.IsEmpty(search))
                args["fullTextSearch"] = search;
            IResults results = context.RuleGroup.execute(context, "getProducts", args, null);
            return results.CallResults as IBizObjList;
        }

        #region getChunkOfProducts
        /// <summary>
        /// Fetches one page through getChunkOfArticles and then runs the "eComProductIterators"
        /// iterator over it in three steps: preIteration, iterate for each item, then
        /// postIteration. pre and post take the list by ref, so the list returned is whatever
        /// postIteration leaves.
        /// </summary>
        public IBizObjList getChunkOfProducts(IApplication app, IRuleContext context, int pageSize, int currentPage,
            INameAddressSupport info, IBizObj criteria)
        {
            IResults result = context.RuleGroup.execute(context, "getChunkOfArticles", pageSize, currentPage,
                info, criteria);
            // Unlike most rules here, this method has no try block. The page rule's exception is
            // rethrown as it is, not wrapped.
            if (result.ExceptionInfo != null)
            {
                throw result.ExceptionInfo;
            }
            IBizObjList virtualList = result.CallResults as IBizObjList;
            if (virtualList != null)
            {
                IBizObjIterator it = app.bizObjMgr.getIterator("eComProductIterators");
                it.preIteration(context, ref virtualList);
                foreach (IBizObj wObj in virtualList)
                    it.iterate(context, virtualList, wObj);
                it.postIteration(context, ref virtualList);
            }
            return virtualList;
        }
        #endregion getChunkOfProducts

        /// <summary>
        /// Finds a product by part id within the active company's "eComProd" tree. The result is
        /// null when the data call returns no business object.
        /// </summary>
        public IBizObj getProductDetailsFromPartId(IApplication app, IRuleContext context, string productPartId)
        {
            FlexiMap input = new FlexiMap();
            input["partId"] = productPartId;
            input["companyId"] = ActiveCompanyId;
            input["treeName"] = "eComProd";
            return app.appData["DA.eCom.GetProductDetailsFromPartId", input] as IBizObj;
        }

        #region getProductDetail
        //  Method: getProductDetail ******************************************************************************
		public IBizObj getProductDetail(IApplication app, IRuleContext context, object productId, string treeName, 
			bool withTranslation, DetailLevel detailLevel, bool incrementCount, bool stripLeading)
		{
			// Loads the product through getArticleDetail with the "eComProduct" type. When nothing
			// is found, a new eComProduct holding only the id is used, so callers get an object
			// for any non-null id. The product is then given to DA.eCom.GetProductDetails in an
			// input map, and that same object is returned.
			try
			{
				if (productId!=null)
				{
					if (Cmn.IsEmpty(treeName))
						treeName = "eComProd";
					IResults result = context.RuleGroup.execute(context, "getArticleDetail", productId, treeName,
						withTranslation, detailLevel, incrementCount, stripLeading, "eComProduct");
					IBizObj resultObj = result.CallResults as IBizObj;
					if (resultObj == null)
					{
						resultObj = app.bizObjMgr.create("eComProduct");
						resultObj["id"] = productId;
					}

					FlexiMap input = new FlexiMap();
					input["product"] = resultObj;
					object productDetails = app.appData["DA.eCom.GetProductDetails", input];
					return resultObj;
				}
				else
					throw new eComException("error executing getProductDetails. Product Id is null.");
			}
			catch (Exception ex)
			{
				// The null-id exception thrown in the else branch is caught here as well, so
				// callers see it nested inside a second eComException.
				throw new eComException("error executing getProductDetails.", ex);
			}
		}
        #endregion getProductDetail

		//  Method: deleteProduct ******************************************************************************
		public void deleteProduct(IApplication app, IRuleContext context, Guid productId)
		{
			// A product that is not found makes this a no-op. A found product whose treeName
			// starts with "Deleted" is first removed deeply by the data call, and deleteArticle
			// then runs for every found product. A null treeName throws at StartsWith.
			try
			{
				IResults result = context.RuleGroup.execute(context, "getArticleDetail", productId, null,               
					false, DetailLevel.idAndTitle, false, false, "eComProduct");
				IBizObj product = result.CallResults as IBizObj;
				if (product != null)
				{
					// pull the treeName, if it is 'Deleted' then get rid of it in db, 
					// otherwise just move it to a 'Deleted' tree, eliminating it from the public product tree
					string treeName = (string)product["treeName"];
					if (treeName.StartsWith("Deleted"))
					{
						// get rid of it!
						FlexiMap input = new FlexiMap();
						input["id"] = productId;
						// Writes through appData take the form of an indexer assignment, with the
						// input map passed both as the key argument and as the value.
						app.appData["DA.eCom.DeleteProductDeeply", input] = input;
					}

					// going to just setup it's tree to be something that we do not look at
					// when showing the public products
					context.RuleGroup.execute("deleteArticle", productId);
				}
			}
			catch (Exception ex)
			{
				throw new eComException("error executing deleteProduct.", ex);
			}
		}

		public SalesOrderEditLevel getCurrentUserSalesOrderEditLevel(IApplication app, IRuleContext context,
			Guid orderId)
		{
			// The level starts at none and rises only for the order's own customer: full while the
			// order's status is CheckedOut, basic while it is InProgress. The order is also put
			// into the context as "salesOrder" for rules that run later. Each status id is a
			// separate lookup, which throws if that status article is missing.
			SalesOrderEditLevel result = SalesOrderEditLevel.none;
			IBizObj currentOrder = (IBizObj)context.RuleGroup.execute(context, "getSalesOrderDetails", orderId).CallResults;
			context.put("salesOrder", currentOrder);
				Privileges privileges = CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts");
				if (((IComparable)CurrentUser["id"]).CompareTo(currentOrder["customer.id"]) == 0)
				{
					if ((Guid)currentOrder["status.id"] == this.getArticleIdByUniqueTitle("ecom_sysStatus_CheckedOut"))
						result = SalesOrderEditLevel.full;
					else if ((Guid)currentOrder["status.id"] == this.getArticleIdByUniqueTitle("ecom_sysStatus_InProgress"))
						result = SalesOrderEditLevel.basic;
				}

			return result;
		}

        #region getSalesOrders
        /// <summary>
        /// Passes the filter criteria and the current user to the data call, which receives them as
        /// "criteria" and "customer".
        /// </summary>
        public IBizObjList getSalesOrders(IApplication app, IRuleContext context, 
			IBizObj criteria)
		{
			try
			{
				FlexiMap input = new FlexiMap();
				input["criteria"] = criteria;
				input["customer"] = CurrentUser;
				return app.appData["DA.eCom.GetSalesOrders", input] as IBizObjList;
			}
			catch (Exception ex)
			{
				throw new eComException("error executing getSalesOrders.", ex);
			}
		}

		/// <summary>
		/// Same query as getSalesOrders, with personalOnly set to true.
		/// </summary>
		public IBizObjList getUserSalesOrders(IApplication app, IRuleContext context,
			IBizObj criteria)
		{
			try
			{
				FlexiMap input = new FlexiMap();
				input["personalOnly"] = true;
				input["criteria"] = criteria;
				input["customer"] = CurrentUser;
				return app.appData["DA.eCom.GetSalesOrders", input] as IBizObjList;
			}
			catch (Exception ex)
			{
				throw new eComException("error executing getSalesOrders.", ex);
			}
		}
        #endregion getSalesOrders

        /// <summary>
        /// Clears the session key that setCurrentSalesOrderId and getCurrentSalesOrderId share, so
        /// the next item added starts a new cart.
        /// </summary>
        public void clearCurrentSalesOrderId(IApplication app, IRuleContext context)
        {
            app.sessionData["CurrentOrderId"] = null;
        }

        /// <summary>
        /// Returns null when no current order is stored or when the stored value is not a Guid.
        /// </summary>
        public Guid getCurrentSalesOrderId(IApplication app, IRuleContext context)
        {
            return app.sessionData["CurrentOrderId"] as Guid;
        }

        /// <param name="productId">This would either be the parent of a product
        /// we are checking for in the current open order, or the product itself</param>
        public bool isProductOrChildInSalesOrder(IApplication app, IRuleContext context, Guid productId)
        {
            // Collects the product and all of its descendants, then compares each item of the
            // current order against each of them. Example: a parent P with children A and B and a
            // cart holding B returns true. With no current order, getSalesOrderItems receives a
            // null id and returns an empty list, so the result is false.
            IMap aMap = new FlexiMap();
            aMap["parentId"] = productId;
            aMap["entireTree"] = true;   // we want to check all the leafs to see if they
            aMap["includeSelf"] = true;  // are in the sales order
            aMap["listDetailLevel"] = DetailLevel.idAndTitle;
            IResults result = context.RuleGroup.execute(context, "getProducts", aMap, null);
            IBizObjList filteredList = result.CallResults as IBizObjList;

            result = context.RuleGroup.execute(context, "getCurrentSalesOrderId");
            Guid currentOrderId = result.CallResults as Guid;
            result = context.RuleGroup.execute(context, "getSalesOrderItems", currentOrderId);
            IBizObjList orderItemList = result.CallResults as IBizObjList;
            foreach (IBizObj busObj in orderItemList)
                foreach (IBizObj filterBusObj in filteredList)
                    if (((IComparable)filterBusObj["id"]).CompareTo(busObj["product.id"]) == 0)
                        return true;

            return false;
        }

		/// <summary>
		/// Writes to the same session key through the static App rather than through an app
		/// parameter.
		/// </summary>
		protected void setCurrentSalesOrderId(Guid currentOrderId)
		{
			App.sessionData["CurrentOrderId"] = currentOrderId;
		}

		/// <summary>
		/// Returns null when there is no current order id, or when the getSalesOrderDetails rule
		/// does not yield a business object.
		/// </summary>
		public IBizObj getCurrentSalesOrderDetails(IApplication app, IRuleContext context)
		{
			IBizObj result = null;
			Guid orderId = getCurrentSalesOrderId(app, context);
			if(orderId != null)
				result = context.RuleGroup.execute(context, "getSalesOrderDetails", 
					orderId).CallResults as IBizObj;
			return result;
		}

		/// <summary>
		/// Loads the order row and throws "Cannot find order" when it is missing. It then attaches
		/// the items, the general handling fee, and full contact objects for the order and billing
		/// contacts. A contact is attached only when its id is set and the lookup returns an
		/// object.
		/// </summary>
		public IBizObj getSalesOrderDetails(IApplication app, IRuleContext context, Guid orderId)
		{
			try
			{
				FlexiMap input = new FlexiMap();
				input["id"] = orderId;
				IBizObj result = app.appData["DA.eCom.GetSalesOrder", input] as IBizObj;
				if(result == null)
					throw new eComException("Cannot find order");
				if(result != null)
				{
					result["items"] = getSalesOrderItems(app, context, orderId);
					setGeneralHandlingFee(app, result);
					if(result["orderContact.id"] != null)
					{
                        var contactResult = context.RuleGroup.execute(context, "getContactDetail", result["orderContact.id"]);
                        IBizObj contact = contactResult.CallResults as IBizObj;
						if(contact != null)
							result["orderContact"] = contact;
					}
					if(result["billingContact.id"] != null)
					{
						var contactResult = context.RuleGroup.execute(context, "getContactDetail", result["billingContact.id"]);
                        IBizObj contact = contactResult.CallResults as IBizObj;
						if(contact != null)
							result["billingContact"] = contact;
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				throw new eComException("error executing getSalesOrderDetails.", ex);
			}
		}

        /// <summary>
        /// Assigns the order to the current user and to that user's companyId.
        /// </summary>
        public void setSalesOrderCustomer(IApplication app, IRuleContext context, Guid orderId)
        {
         FlexiMap input = new FlexiMap();
         input["orderId"] = orderId;
         input["customerId"] = CurrentUser["id"];
         input["companyId"] = CurrentUser["companyId"];
            app.appData["DA.eCom.SetSalesOrderCustomer", input] = input;
        }

		/// <summary>
		/// Calls updateSalesOrder directly instead of executing the rule by name, so only the
		/// method body runs.
		/// </summary>
		public void noDecoUpdateSalesOrder(IApplication app, IRuleContext context, IBizObj order)
		{
			updateSalesOrder(app, context, order);
		}

		/// <summary>
		/// Saves the contact through the updateContact rule, then links it to the order using the
		/// customer's id as the contact id. contactType selects which contact slot of the order is
		/// set.
		/// </summary>
		public void updateSalesOrderContactInfo(IApplication app, IRuleContext context, IBizObj customer, 
			Guid orderId, string contactType)
		{
			IResults result = context.RuleGroup.execute(context, "updateContact", customer, true);

			FlexiMap input = new FlexiMap();
			input["orderId"] = orderId;
			input["contactId"] = customer["id"];
			input["contactType"] = contactType;
			int res = (int)app.appData["DA.eCom.updateSalesOrderContactId", input];
		}

		public void updateSalesOrder(IApplication app, IRuleContext context, IBizObj order)
		{
            try
            {
                 // A null order is only logged, and no exception is raised.
                 if (order != null)
                 {
                     // One timestamp, converted to UTC, is used for createdDate, updatedDate and
                     // lastItemChangeDate within a single save.
                     DateTime now = DateTime.Now;
                     DateTime nowUTC = now.ToUniversalTime();

                    app.Log.println(LoggingLevels.Low, "updateSalesOrder: order {0}", order.Xml);

                    // An empty seqNumber gets a newly generated order number. A null seqNumber
                    // throws at Length.
                    if (((string)order["seqNumber"]).Length == 0)
                        order["seqNumber"] = generateOrderNumber(app, context);

                     // A new order gets the id of the "ecom_sysStatus_Open" article as its status.
                     // The save stops if that lookup reports an exception, and the status is left
                     // unset if no article comes back.
                     if (order.isNew)
                     {
                        IResults statusResult = app.ruleMgr.execute(context, "getArticleDetail",
                            "ecom_sysStatus_Open", null, false, DetailLevel.idAndTitle, false, true, null);
                        if (statusResult.ExceptionInfo != null)
                            throw new eComException("error executing updateSalesOrder.");
                        if(statusResult.CallResults is IBizObj)
                            order["status.id"] = ((IBizObj)statusResult.CallResults)["id"];
                        order["createdDate"] = nowUTC;
                     }
                     else
                     {
                         order["updatedDate"] = nowUTC;
                     }

                    setGeneralHandlingFee(app, order);

                    // DateTime.MinValue marks a lastItemChangeDate that was never set, so it
                    // becomes the current UTC time.
                    if (DateTime.MinValue.CompareTo(order["lastItemChangeDate"]) == 0)
                    {
                        order["lastItemChangeDate"] = nowUTC;
                    }

                    // Builds the data call name from isNew, giving "DA.eCom.AddSalesOrder" or
                    // "DA.eCom.UpdateSalesOrder".
                    string actionDone = string.Format("DA.eCom.{0}", order.isNew ? "AddSalesOrder" : "UpdateSalesOrder");
                    app.appData[actionDone, order] = order;
                    // For new orders the && stops at isNew, so the address cast is not evaluated.
                    // For existing orders a changed default address of the order contact bumps
                    // lastItemChangeDate. A null orderContact.defaultAddress throws here.
                    if(!order.isNew && ((IBizObj)order["orderContact.defaultAddress"]).isDirty())
                    {
                        context.RuleGroup.execute(context, "updateSalesOrderLastItemUpdatedTime", order["id"]);
                    }
                    // Clearing isNew makes later saves of the same object take the update path.
                    order.isNew = false;
                 }
                 else
                 {
                     app.Log.println(LoggingLevels.Low, "updateSalesOrder: called with null for order param!");
                 }
            }
            catch (Exception ex)
            {
                throw new eComException("error executing updateSalesOrder.", ex);
            }
		}

		// The company's general handling fees, which no order row stores: set on each save and read.
		protected void setGeneralHandlingFee(IApplication app, IBizObj order)
		{
			// Adds up baseFee over all fees of the active company, for example 2.50 and 1.25 give
			// 3.75. When the company has no fees, the order's existing generalHandlingFee is left
			// unchanged and is not reset to 0.
			FlexiMap input = new FlexiMap();
			input["companyId"] = ActiveCompanyId;
			IBizObjList feeList = app.appData["DA.eCom.GetGeneralHandlingFees", input] as IBizObjList;
			if ((feeList != null) && (feeList.numElements > 0))
			{
				decimal totalFee = 0.00m;
				foreach (IBizObj fee in feeList)
					totalFee += (decimal)fee["baseFee"];

				order["generalHandlingFee"] = totalFee;
			}
		}

		public void userCanceledSalesOrder(IApplication app, IRuleContext context, Guid orderId)
		{

			// Records the Cancelled status through createStatusChangeHistory, which also writes
			// the order's new status. Observers are then told through executeAsync with
			// "ecomUserCanceledSalesOrder".
			IBizObj currentOrder = (IBizObj)context.RuleGroup.execute(context, "getSalesOrderDetails",
				orderId).CallResults;
			app.ruleMgr.execute("createStatusChangeHistory", currentOrder,
				getArticleIdByUniqueTitle("ecom_sysStatus_Cancelled"));

			context.RuleGroup.executeAsync("notifyObservers", null, "", "ecomUserCanceledSalesOrder", currentOrder);
		}

        /// <summary>
        /// Creates a new sales order, for the current user.  The passed in order item
        ///  is only used by bizrule to check to see if it should re-use the order passed
        ///  in by the orderitem(if any)
        /// </summary>
        public IBizObj createNewUserShoppingCart(IApplication app, IRuleContext context, IBizObj orderItem)
        {
            // Builds a new order with an id from new Guid() and a number from generateOrderNumber,
            // then saves it through the updateSalesOrder rule. Because the order is new, that save
            // sets the Open status and createdDate, and the non-empty seqNumber keeps it from
            // generating a second number.
            app.Log.println(LoggingLevels.Low, "createNewUserShoppingCart: reusing order {0}", orderItem);
            IBizObj result = app.bizObjMgr.create("eComSalesOrder");
            result["id"] = new Guid();
            result["seqNumber"] = generateOrderNumber(app, context);
            IResults updateResult = context.RuleGroup.execute("updateSalesOrder", result);

            // A failed save throws before the session is changed, so the previous current order id
            // stays in place.
            if (updateResult.ExceptionInfo != null)
                throw new eComException("error executing updateSalesOrder.", updateResult.ExceptionInfo);

            // Storing the id in session makes this order the current cart for
            // getCurrentSalesOrderId and for the item rules.
            setCurrentSalesOrderId((Guid)result["id"]);

			// Observers receive the new order together with the item that caused it, packed into
			// one NameAddressStack.
			context.RuleGroup.executeAsync("notifyObservers", null, "", "ecomShoppingCartCreated",
				new NameAddressStack(result, orderItem));

            return result;
        }

        /// <summary>
        /// Changes the status of a given sales order to be the statusId passed in
        /// </summary>
        /// <param name="order"></param>
        /// <param name="statusId"></param>
        public void createStatusChangeHistory(IApplication app, IRuleContext context, IBizObj order, Guid statusId)
        {
            try
            {
                // Writes a history row holding the new status id, the order id and the time, then
                // sets the order's status and updatedDate. The order object is changed in place
                // and saved through UpdateSalesOrderStatus.
                FlexiMap input = new FlexiMap();
                input["id"] = statusId;
                input["orderId"] = order["id"];
                input["date"] = DateTime.Now;
                app.appData["DA.eCom.CreateStatusChangeHistory", input] = input;

                // now update the order status, don't need to call app.update it will happen.
                order["status.id"] = statusId;
                order["updatedDate"] = DateTime.Now.ToUniversalTime();

                app.appData["DA.eCom.UpdateSalesOrderStatus", order] = order;
            }
            catch (Exception ex)
            {
                throw new eComException("error executing createStatusChangeHistory.", ex);
            }

        }

		public void deleteSalesOrder(IApplication app, IRuleContext context, Guid orderId)
		{
			try
			{
				// A null order id makes this a no-op.
				if (orderId != null)
				{
					FlexiMap input = new FlexiMap();
					input["id"] = orderId;
					app.appData["DA.eCom.DeleteSalesOrder", input] = input;
				}
			}
			catch (Exception ex)
			{
				throw new eComException("error executing deleteSalesOrder.", ex);
			}
		}

		//  Method: getSalesOrderItems ******************************************************************************
		public IBizObjList getSalesOrderItems(IApplication app, IRuleContext context, Guid orderId)
		{
			try
			{
				// A null order id returns an empty eComSalesOrderItem list without a data call.
				// Otherwise the company's default media cache name is passed along with the order
				// id.
				if (orderId == null)
					return app.bizObjMgr.createList("eComSalesOrderItem");
				FlexiMap input = new FlexiMap();
				input["orderId"] = orderId;
                input["defaultCacheName"] = ActiveCompany["settings.defaultMediaCache"];
				IBizObjList result = app.appData["DA.eCom.GetSalesOrderItems", input] as IBizObjList;

				return result;
			}
			catch (Exception ex)
			{
				throw new eComException("error executing getSalesOrderItems.", ex);
			}
		}

		/// <summary>
		/// isNew selects the AddSalesOrderItemDetail or the UpdateSalesOrderItemDetail data call.
		/// </summary>
		public void updateSalesOrderItemDetail(IApplication app, IRuleContext context, IBizObj orderItemDetail)
		{
			if(orderItemDetail.isNew)
				app.appData["DA.eCom.AddSalesOrderItemDetail", orderItemDetail] = orderItemDetail;
			else
				app.appData["DA.eCom.UpdateSalesOrderItemDetail", orderItemDetail] = orderItemDetail;
		}

		/// <summary>
		/// Looks up one detail row by order item id and itemIndex. The result is null if no
		/// business object comes back.
		/// </summary>
		public IBizObj getSalesOrderItemDetail(IApplication app, IRuleContext context, Guid orderItemId, int itemIndex)
		{
			FlexiMap input = new FlexiMap();
			input["orderItemId"] = orderItemId;
			input["itemIndex"] = itemIndex;
			return app.appData["DA.eCom.GetSalesOrderItemDetail", input] as IBizObj;
		}
		//  Method: getNewSalesOrder ******************************************************************************
		public IBizObjList getNewSalesOrder(IApplication app, IRuleContext context, Guid orderId)
		{
			try
			{
				// Builds a FilterSortOptions object with one filter on "eComSalesOrders.id" for
				// the given id, then runs the getSalesOrders rule with it.
				IBizObj filter = app.bizObjMgr.create("FilterSortOptions");
				IBizObj filterOption = ((IBizObjList)filter["filterOptions"]).insertNew();
				filterOption["field"] = "eComSalesOrders.id";
				filterOption["criteria"] = "e";
				filterOption["value"] = orderId;
				IResults result = app.ruleMgr.execute("getSalesOrders", filter);
				IBizObjList orders = result.CallResults as IBizObjList;
				// With no match, an unsaved order with an id from new Guid() and a fresh number is
				// added to the returned list. generateOrderNumber advances the day's sequence file
				// even though this order is not stored here.
				if (orders.numElements == 0)
				{
					IBizObj newOrder = orders.insertNew();
					newOrder["id"] = new Guid();
					newOrder["seqNumber"] = generateOrderNumber(app, context);
					return orders;
				}
				else
				{
					IBizObjList freshOrders = app.bizObjMgr.createList(orders.objectType.Name);
					for (int i = 0; i < orders.numElements; i++)
					{
						IBizObj order = orders[i];
						DateTime createdDate = Convert.ToDateTime(order["createdDate"]);
						DateTime now = DateTime.Now;
						now = now.ToUniversalTime();
						if (createdDate > now.AddDays(-1))
						{
							freshOrders.Add(orders[i]);
							break;
						}
					}
					return orders;
				}
			}
			catch (Exception ex)
			{
				throw new eComException("error executing getNewSalesOrder.", ex);
			}
		}
	
		public string generateOrderNumber(IApplication app, IRuleContext context)
		{
			// The number is "RS", then the two-digit UTC year, then the days since the start of
			// the year padded to three digits, then the day's sequence. Example: 64 days into the
			// year, third order that day, gives "RS", the two-digit year, "064" and "3". The
			// sequence is not padded, so the tenth order ends in "10".
			DateTime nowLocal = DateTime.Now;
			DateTime now = nowLocal.ToUniversalTime();
			DateTime begOfYear = new DateTime(now.Year, 1, 1);
			TimeSpan interval = now - begOfYear;
			int seqOfDay = 1;
			string idFile = app.resMgr.resolve("$SalesOrderIdFile$");
			if (idFile.StartsWith("file://", StringComparison.CurrentCultureIgnoreCase))
				idFile = idFile.Substring(7);
			try
			{
				// Locking on the Type object serialises calls from every instance of this class
				// within one process. It does not coordinate separate processes.
				lock (this.GetType())
				{
					// The file holds "shortdate|seq". When the stored date text matches today's
					// short date in the current culture, the sequence is the stored value plus 1.
					// Otherwise, or when the file is missing, it starts again at 1.
					if (File.Exists(idFile))
					{
						string fileContent = File.ReadAllText(idFile);
						string[] split = fileContent.Split('|');
						string stored = split[0];
						if (now.ToShortDateString().CompareTo(stored) == 0)
							seqOfDay = (int.Parse(split[1])) + 1;
					}
					File.WriteAllText(idFile, now.ToShortDateString() + "|" + seqOfDay);
				}
			}
			catch (Exception e)
			{
				// A missing "|" part, an unparsable number or an I/O failure all end up here,
				// reported with the file path.
				throw new eComException(String.Format("generateOrderNumber unable to generate new order seq #.  Is {0} able to be written to?", idFile), e);
			}

			return "RS" + now.ToString("yy") + interval.Days.ToString("000") + seqOfDay;
		}

        #region addOneQuantityOfProductToCurrentSalesOrder
        public void addOneQuantityOfProductToCurrentSalesOrder(IApplication app, IRuleContext context, Guid orderItemId)
        {
            // The orderItemId argument is used as the product id. A new one-unit item for the
            // current order is passed to updateSalesOrderItem, which creates a cart when there is
            // no current order.
            app.Log.println(LoggingLevels.Low, "addOneQuantityOfProduct");
            app.Log.println(LoggingLevels.Low, "addOneQuantityOfProduct: {0}", orderItemId);
            Guid currentOrderId = context.RuleGroup.execute(context, "getCurrentSalesOrderId").CallResults as Guid;

            IBizObj salesOrderItem = app.bizObjMgr.create("eComSalesOrderItem");
            salesOrderItem["product.id"] = orderItemId;
            salesOrderItem["orderId"] = currentOrderId;
            salesOrderItem["quantity"] = 1;

            IResults result = context.RuleGroup.execute(context, "updateSalesOrderItem", salesOrderItem);
        }
        #endregion addOneQuantityOfProductToCurrentSalesOrder

        public List<UserMessage> validateOrderItem(IApplication app, IRuleContext context, IBizObj orderItem)
        {
            // Returns null when the item is acceptable and a list of messages otherwise.
            // updateSalesOrderItem treats a null result as valid. Field validation errors are
            // returned at once, before any quantity check.
            List<UserMessage> errMessages = null;
            List<ValidationError> validateResult = orderItem.validate();
            if (validateResult != null && validateResult.Count != 0)
            {
                errMessages = new List<UserMessage>();
                foreach (ValidationError err in validateResult)
                    errMessages.Add(new UserMessage("Error-InvalidParameter", err));
        return errMessages;
            }
            IBizObj company = ActiveCompany;
            int maxQty = (int)company["settings.eComMaxNumProducts"];
            int quantityAvailable = (int)orderItem["product.quantityAvailable"];
            int quantity = (int)orderItem["quantity"];
            // The quantity fails when it is negative, or when it is above
            // settings.eComMaxNumProducts and that max is positive. A max of 0 or below means no
            // upper cap.
            if (quantity < 0 || (maxQty > 0 && quantity > maxQty))
            {
                IMap param = new FlexiMap();
                param["maxQuantity"] = maxQty;
                errMessages = new List<UserMessage>();
        errMessages.Add(new UserMessage("Error-OverUnderQuantity", param));
            }
            // A negative quantityAvailable means stock is not limited. Example: 3 available and
            // quantity 5 gives "Error-OverAvailQuantity".
            if (quantityAvailable >= 0 && quantityAvailable < quantity)
            {
                IMap param = new FlexiMap();
                param["quantityAvailable"] = quantityAvailable;
                errMessages = new List<UserMessage>();
        errMessages.Add(new UserMessage("Error-OverAvailQuantity", param));
            }
        return errMessages;
        }

		public IBizObj updateSalesOrderItem(IApplication app, IRuleContext context, IBizObj orderItem)
		{
			try
			{
				// Finds the order, fills in part id and price, validates, then adds, updates or
				// deletes the item. The item is changed in place and returned whether or not it
				// was saved.
				IResults result = null;
				IBizObj activeOrder = null;
				Guid currentOrderId = orderItem["orderId"] as Guid;
				if(currentOrderId != null)
				{
					FlexiMap keyFields = new FlexiMap();
					keyFields["id"] = currentOrderId;
					// A stored orderId is used only when GetSalesOrderIdById confirms the order
					// exists. Otherwise a new cart is created below.
					activeOrder = app.appData["DA.eCom.GetSalesOrderIdById", keyFields] as IBizObj;
					app.Log.println(LoggingLevels.Low, "updateSalesOrderItem: reusing order {0}", currentOrderId);
				}
				if (currentOrderId == null || activeOrder == null)
				{
					// createNewUserShoppingCart also makes the new order the session's current
					// order. The item is passed along so observers can see it.
					result = context.RuleGroup.execute(context, "createNewUserShoppingCart", orderItem);
					if((activeOrder = result.CallResults as IBizObj) != null)
						currentOrderId = activeOrder["id"] as Guid;
					app.Log.println(LoggingLevels.Low, "updateSalesOrderItem: creating new order {0}", currentOrderId);
				}

				if(currentOrderId != null && activeOrder != null)
				{
					orderItem["orderId"] = currentOrderId;
                    //////////////////////////////////////////
                    // check for valid quantity and item price
                    string[] combinedProductPartIdParts = null;
                    // calculatedProductPartId starts out as product.partId.
                    orderItem["calculatedProductPartId"] = orderItem["product.partId"];
                    // For temporary-id products, combinedId is split on "|". Part [1] becomes
                    // product.id and part [0] is used below for the price lookup, so "A|B" saves
                    // product B at A's sellPrice. Fewer than two parts throws, and the exception
                    // is wrapped.
                    if ((bool)orderItem["product.isTempId"])   // this product is probably a member product, use its sub product part as price
                    {
                        string combinedId = orderItem["product.combinedId"].ToString();
                        if (!Cmn.IsEmpty(combinedId))
                        {
                            combinedProductPartIdParts = combinedId.Split('|');
                            // reset the product.id with the sub products id
                            orderItem["product.id"] = new Guid(combinedProductPartIdParts[1]);                        
                        }
                    }
                    // A context "priceIsSet" of true keeps the price the caller supplied. Any
                    // other value, or none, sets price to the product's sellPrice, and a product
                    // that cannot be found throws.
                    if (!(context["priceIsSet"] is bool) || !(bool)context["priceIsSet"])
                    {
                        Guid productId = orderItem["product.id"] as Guid;
                        if (combinedProductPartIdParts != null)
                            productId = new Guid(combinedProductPartIdParts[0]);

                        result = app.ruleMgr.execute(context, "getProductDetail", productId,
                            null, false, DetailLevel.idAndTitle, false, true); ;
                        if (result.ExceptionInfo != null || result.CallResults == null)
                            throw new eComException("error processing updateSalesOrderItem. Invalid product id not found.",
                                result.ExceptionInfo);

                        orderItem["price"] = ((IBizObj)result.CallResults)["sellPrice"];
                    }

                    // A non-null result from validateOrderItem means invalid. The item is then not
                    // written, and no exception is raised.
                    bool validQty = context.RuleGroup.execute(context,
                        "validateOrderItem", orderItem).CallResults == null;

					if(validQty)
					{
						// go ahead and update the item
                        if (orderItem.isNew)
                        {
                            // A new item keeps any id already set and gets an id from new Guid()
                            // only when none is set.
                            if (!orderItem.isFieldSet("id"))
                                orderItem["id"] = new Guid();

                            app.appData["DA.eCom.AddSalesOrderItem", orderItem] = orderItem;
                        }
                        else
                        {
                            // An existing item saved with quantity 0 is deleted instead of
                            // updated.
                            if ((int)orderItem["quantity"] == 0)
                                app.appData["DA.eCom.DeleteSalesOrderItem", orderItem] = orderItem;
                            else
                                app.appData["DA.eCom.UpdateSalesOrderItem", orderItem] = orderItem;
                        }
                        // After any write, the order's lastItemChangeDate is bumped through the
                        // rule.
                        context.RuleGroup.execute("updateSalesOrderLastItemUpdatedTime", currentOrderId);
					}
					
				}
				else
				{
					app.Log.println(LoggingLevels.Low, "updateSalesOrderItem: unable to get orderid {0}", currentOrderId);
				}

				return orderItem;
			}
			catch (Exception ex)
			{
				throw new eComException("error executing updateSalesOrderItem.", ex);
			}
		}

        public void updateSalesOrderLastItemUpdatedTime(IApplication app, IRuleContext context, Guid orderId)
        {
			FlexiMap map = new FlexiMap();
            // Stores UTC time, the same basis updateSalesOrder uses for this field.
            map["lastItemChangeDate"] = DateTime.UtcNow;
            map["id"] = orderId;
            app.appData["DA.eCom.UpdatesSalesOrderLastItemChange", map] = map;
        }

		public void deleteSalesOrderItem(IApplication app, IRuleContext context, Guid orderItemId)
		{
			try
			{
				// A null id makes this a no-op.
				if (orderItemId != null)
				{
					FlexiMap input = new FlexiMap();
					input["id"] = orderItemId;
					app.appData["DA.eCom.DeleteSalesOrderItem", input] = input;
				}
			}
			catch (Exception ex)
			{
				throw new eComException("error executing deleteSalesOrderItem.", ex);
			}
		}

		public void updateWarehouseItem(IApplication app, IRuleContext context, IBizObj warehouseItem)
		{
			try
			{
				// A null item throws here, and the catch below rewraps it.
				if (warehouseItem != null)
					if (warehouseItem.isNew)
						app.appData["DA.eCom.AddWarehouseItem", warehouseItem] = warehouseItem;
					else
						app.appData["DA.eCom.UpdateWarehouseItem", warehouseItem] = warehouseItem;
				else
					throw new eComException("error executing updateWarehouseItem, product is required to update warehouse item");
			}
			catch (Exception ex)
			{
				throw new eComException("error executing createWarehouseItem.", ex);
			}
		}

		public void checkOutOrder(IApplication app, IRuleContext context, IBizObj salesOrder, 
            System.Uri usersFirstUrlOnSite)
		{
			try
			{
				// Reloads the order through getSalesOrderDetails, which rejects unknown orders,
				// and attaches the items and order contact. The checkout item iterators then run,
				// and each product's available quantity is adjusted by the item's quantity.
				// Finally the CheckedOut status is recorded and observers are told through
				// "ecomCheckoutComplete".
				if (salesOrder == null)
					throw new eComException("Error-InvalidSalesOrder.");

                Guid orderId = salesOrder["id"] as Guid;
				// verify that the sales order is valid and the user has access to it
                IResults result = app.ruleMgr.execute(context, "getSalesOrderDetails", orderId);
				if (result.ExceptionInfo != null || result.CallResults == null)
					throw new eComException("Error-InvalidSalesOrder");

				salesOrder = result.CallResults as IBizObj;
                
				// get all the items and (for context sake) the order customer details
				if (salesOrder != null)
				{
					salesOrder["items"] = getSalesOrderItems(app, context, orderId);
                    result = context.RuleGroup.execute(context, "getContactDetail",
                        salesOrder["orderContact.id"] as Guid);
                    if(result.CallResults is IBizObj)
                        salesOrder["orderContact"] = result.CallResults;
				}

                // The user's first URL on the site is put into the context under "firstUrl", where
                // the iterators and status rules running in this context can read it.
                context["firstUrl"] = usersFirstUrlOnSite;
                IBizObjList orderItems = salesOrder["items"] as IBizObjList;

                IBizObjIterator it = app.bizObjMgr.getIterator("eComCheckoutOrderItemIterators");
                // One input map is reused for every item, and both of its keys are overwritten on
                // each pass.
                FlexiMap input = new FlexiMap();
                it.preIteration(context, ref orderItems);
                foreach (IBizObj item in orderItems)
                {
                    it.iterate(context, orderItems, item);

                    // find the product and update the quantity
                    input["id"] = item["product.id"];
                    input["adjQuantity"] = item["quantity"];
                    int res = (int)app.appData["DA.eCom.UpdateProductQuantityAvailable", input];
                }
                it.postIteration(context, ref orderItems);

				app.ruleMgr.execute("createStatusChangeHistory", salesOrder,
					getArticleIdByUniqueTitle("ecom_sysStatus_checkedOut"));

                context.RuleGroup.executeAsync("notifyObservers", null, "", "ecomCheckoutComplete", salesOrder);
			}
			catch (Exception ex)
			{
				throw new eComException("error executing checkOutOrder.", ex);
			}
		}

        #region eCommerce Article Types and Extension
        /// <summary>
        /// Runs after the company-delete rule and removes all store data for that company. The rule
        /// context itself is passed as the data input.
        /// </summary>
        public void postExtendeComDeleteCompany(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            app.appData["DA.eCom.DeleteAllCompanyeComData", context] = context;
        }

        /// <summary>
        /// Appends the product entry to the list returned by the extended rule. A null or non-list
        /// return value is passed back as null.
        /// </summary>
        public IBizObjList postExtendsGetProductCategoryAssociableTypes(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            IBizObjList results = returnValue as IBizObjList;
            if (results != null)
                results.Add(createProductCatagoryAssociableType(app));
            return results;
        }

        /// <summary>
        /// Describes products as a category-associable type by giving its business object type,
        /// display name and picker template.
        /// </summary>
        protected IBizObj createProductCatagoryAssociableType(IApplication app)
        {
            IBizObj result = app.bizObjMgr.create("CategoryAssociable");
            result["bizObjType"] = "eComProduct";
            result["displayName"] = "Product";
            result["associatedObjPickerTemplate"] = "eCom.Gui.AspNet.ProductCategorySetRWDisplay";
            return result;
        }

        /// <summary>
        /// inputParams[2] is the requested type name. "eComProduct" gets the product descriptor,
        /// and any other type gets the extended rule's own return value. A null type throws at
        /// CompareTo.
        /// </summary>
        public IBizObj postExtendsProductgetCategoryAssociableTypeDetails(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            string bizObjType = inputParams[2] as string;
            if (bizObjType.CompareTo("eComProduct") == 0)
                return createProductCatagoryAssociableType(app);
            else
                return returnValue as IBizObj;
        }
        #endregion eCommerce Article Types and Extension

		/// <summary>
		/// Searches the "Articles" tree of the active company through Application.currentApp. A
		/// missing article always throws, and the checkout wording appears in the message whichever
		/// rule called this.
		/// </summary>
		protected internal Guid getArticleIdByUniqueTitle(string uniqueTitle)
		{
			Guid result = null;
			FlexiMap input = new FlexiMap();
			input["uniqueTitle"] = uniqueTitle;
			input["companyId"] = ActiveCompanyId;
			input["treeName"] = "Articles";
			IBizObj response = Application.currentApp.appData["DA.Articles.GetArticleIdByUniqueTitle", input] as IBizObj;

			if (response != null)
				result = (Guid)response["id"];
			else
				throw new eComException("Error executing Checkout. Order System Status cannot be found in the db.");

			return result;
		}

		public void processCheckedOutOrder(IApplication app, IRuleContext context, Guid orderId)
		{
			try
			{
				// An order with items gets a delivery record and a warehouse quantity change for
				// each item, then the status set in settings.soProcessingCompleteArticleId. An
				// order that is not found, or that has no items, is skipped without error.
				IResults result = app.ruleMgr.execute("getSalesOrderDetails", orderId);
				if (result.ExceptionInfo != null)
					throw new eComException("error executing getSalesOrderDetails in processCheckedOutOrder bizrule.", result.ExceptionInfo);

				IBizObj order = result.CallResults as IBizObj;
				if ((order != null) && (order["items"] != null))
				{
					app.appData["DA.eCom.AddSalesOrderDelivery", order] = order;
					IBizObjList orderItems = order["items"] as IBizObjList;
					FlexiMap input = new FlexiMap();

                    foreach (IBizObj orderItem in orderItems)
                    {
						input["productId"] = orderItem["product.id"];
						input["updateAvailableQty"] = false;
                        // The quantity is negated, so an item of 3 sends -3. updateAvailableQty is
                        // false for every item.
                        input["quantity"] = (Convert.ToInt32(orderItem["quantity"]) * -1);
						app.appData["DA.eCom.UpdateWarehouseItemQty", input] = input;
                    }

                    app.ruleMgr.execute("createStatusChangeHistory", order, 
                        ActiveCompany["settings.soProcessingCompleteArticleId"]);
				}

			}
			catch (Exception ex)
			{
				throw new eComException("error executing processCheckedOutOrder.", ex);
			}
		}

        /// <summary>
        /// Appends the product's part id, with characters removed, to the name from the extended
        /// rule. inputParams[2] is the article. Example: "AB-12/x" adds "AB12x". A null name plus a
        /// part id gives just the cleaned part id.
        /// </summary>
        public string postExtendsCalculateProductImageNameFromDownload(IApplication app, IRuleContext context,
            object returnValue, object[] inputParams)
        {
            string result = returnValue as string;

            IBizObj incomingArticle = inputParams[2] as IBizObj;
            if (incomingArticle != null
                && incomingArticle.containsField("partId"))
            {
                string partId = (string)incomingArticle["partId"];
                result += s_nonAlphaNumeric.Replace(partId, "");
            }
            return result;
        }
        /// <summary>
        /// The class keeps letters, digits, underscore and backslash, and any other character is
        /// stripped.
        /// </summary>
        private static Regex s_nonAlphaNumeric = new Regex(@"[^a-zA-Z_0-9\\]");

        /// <summary>
        /// Gives the product catalog (the departments of the eComProd tree) a new unique id, kept as
        /// appData "ProductCatalogUniqueId", each time a department is saved.
        /// </summary>
        public void refreshProductCatalogUniqueId(IApplication app, IRuleContext context)
        {
            app.appData.put("ProductCatalogUniqueId", new Guid());
        }

        /// <summary>
        /// Walks every product in the whole tree at id-only detail and refreshes three associated
        /// list caches for each one, passing the product's KeyValue to each refresh rule.
        /// </summary>
        public void refreshAllProductAssociatedListCaches(IApplication app, IRuleContext context)
        {
            ArticleListOptions options = new ArticleListOptions();
            options.Details = DetailLevel.idOnly;
            options.EntireTree = true;
            options.ParentId = null;
            IResults results = context.RuleGroup.execute(context, "getProducts", options, null);
            IBizObjList products = results.CallResults as IBizObjList;

            foreach (IBizObj product in products)
            {
                context.RuleGroup.execute(context, "refreshProductTaxesAssociatedListCache", product.KeyValue);
                context.RuleGroup.execute(context, "refreshProductCodedDiscountsAssociatedListCache", product.KeyValue);
                context.RuleGroup.execute(context, "refreshProductQuantityDiscountsAssociatedListCache", product.KeyValue);
            }
        }

        #region Delivery Method
        public void updateDeliveryMethod(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap input = new FlexiMap();
                input["id"] = id;
                // Whether or not the method is called to update, the id is passed to the
                // AddDeliveryMethods data call.
                app.appData["DA.eCom.AddDeliveryMethods", input] = input;
            }
            catch (Exception ex)
            {
                throw new eComException("error executing addDeliveryMethod", ex);
            }
        }

        public void deleteDeliveryMethod(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap input = new FlexiMap();
                input["id"] = id;
                app.appData["DA.eCom.DeleteDeliveryMethod", input] = input;
            }
            catch (Exception ex)
            {
                throw new eComException("error executing deleteDeliveryMethod", ex);
            }
        }

        public IBizObj getDeliveryMethod(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap input = new FlexiMap();
                input["id"] = id;
                IBizObjList deliveryMethod = app.appData["DA.eCom.GetDeliveryMethod", input] as IBizObjList;
                // Returns the first match. When there is none, an empty object is added to the
                // returned list and returned, so callers always get an object to fill in.
                return deliveryMethod.numElements > 0 ? deliveryMethod[0] : deliveryMethod.insertNew();
            }
            catch (Exception ex)
            {
                throw new eComException("error executing getDeliveryMethod", ex);
            }
        }

        public IBizObjList getDeliveryMethods(IApplication app, IRuleContext context)
        {
            try
            {
                FlexiMap input = new FlexiMap();
                input["companyId"] = ActiveCompanyId;
                // Returns every delivery method of the active company, or null if the data call
                // does not return a list.
                return app.appData["DA.eCom.GetDeliveryMethods", input] as IBizObjList;
            }
            catch (Exception ex)
            {
                throw new eComException("error executing getDeliveryMethod", ex);
            }
        }
        #endregion Delivery Method

        #region Order Delivery
        public void updateOrderDelivery(IApplication app, IRuleContext context, IBizObj obj)
        {
            try
            {
                // isNew selects the AddOrderDelivery or the UpdateOrderDelivery data call.
                if (obj.isNew)
                    app.appData["DA.eCom.AddOrderDelivery", obj] = obj;
                else
                    app.appData["DA.eCom.UpdateOrderDelivery", obj] = obj;
            }
            catch (Exception ex)
            {
                throw new eComException("error executing addOrderDelivery", ex);
            }
        }

        public void deleteOrderDelivery(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap input = new FlexiMap();
                input["id"] = id;
                app.appData["DA.eCom.DeleteOrderDelivery", input] = input;
            }
            catch (Exception ex)
            {
                throw new eComException("error executing deleteOrderDelivery", ex);
            }
        }

        public IBizObj getOrderDelivery(IApplication app, IRuleContext context, Guid id)
        {
            try
            {
                FlexiMap input = new FlexiMap();
                input["id"] = id;
                IBizObjList orderDelivery = app.appData["DA.eCom.GetOrderDelivery", input] as IBizObjList;
                // As in getDeliveryMethod, an empty delivery object is returned when none exists
                // for the id.
                return orderDelivery.numElements > 0 ? orderDelivery[0] : orderDelivery.insertNew();
            }
            catch (Exception ex)
            {
                throw new eComException("error executing getOrderDelivery", ex);
            }
        }
        #endregion Order Delivery

        /// <summary>
        /// Lists the article fields copied onto wizard steps by setupWizardStepArticleContent and
        /// getSalesOrderWizardProducts, so each step shows its article's title, summary and media.
        /// </summary>
        protected static string[] s_articleFieldsToCopy = new string[] { "id", "title", "translatedtitles", 
            "summary", "translatedSummaries", "mediaCacheName" };
    }
}
