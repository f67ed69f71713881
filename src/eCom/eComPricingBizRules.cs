/*
 * Pricing business rules for quantity discounts, coded discounts and taxes, backed by named
 * "DA.eCom.*" entries in app.appData: reading an entry with a criteria map runs a query, and
 * assigning to an entry runs an add, update or delete. Company-level getters use ActiveCompanyId
 * when no companyId is given, and new records are stamped with ActiveCompanyId before they are
 * added. Product association setters run one DA call per item, then call a refresh rule that
 * rebuilds the product's cached list text. Two event-driven rules feed order items into
 * checkOrderItemDiscounts, which reprices each item from its product's quantity discounts and the
 * order's discount code, and saves it when anything changed.
 */
using System;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BGuid;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace eCom
{
	internal class eComPricingBizRules : BaseBizRules
	{
		#region RowProcessor DA Calls
		// special plugins for our DA services only ...
		public IBizObjList getQuantityDiscounts(IApplication app, IRuleContext context, Guid companyId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			// A null companyId falls back to the active company, so callers can omit it to query
			// their own company.
			searchCriteria.put("companyId", companyId == null ? ActiveCompanyId : companyId);

			IBizObjList retVal = app.appData["DA.eCom.GetCompanyQuantityDiscounts", searchCriteria] as IBizObjList;

			return retVal;
		}

		public void deleteQuantityDiscount(IApplication app, IRuleContext context, Guid pricingId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("id", pricingId);

			app.appData["DA.eCom.DeleteCompanyQuantityDiscount"] = searchCriteria;
		}

		public void updateQuantityDiscount(IApplication app, IRuleContext context, IBizObj pricing)
		{
			// New records get companyId set to the active company, overwriting any value already
			// there; existing records go to the update call as they are.
			if (pricing.isNew) {
				pricing["companyId"] = ActiveCompanyId;
				app.appData["DA.eCom.AddCompanyQuantityDiscount"] = pricing;
			}
			else {
				app.appData["DA.eCom.UpdateCompanyQuantityDiscount"] = pricing;
			}
		}

		public IBizObjList getCodedDiscounts(IApplication app, IRuleContext context, Guid companyId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("companyId", companyId == null ? ActiveCompanyId : companyId);

			return app.appData["DA.eCom.GetCompanyCodedDiscounts", searchCriteria] as IBizObjList;
		}

		/// <summary>
		/// Takes no companyId: the lookup is always scoped to the active company.
		/// </summary>
		public IBizObj getCodedDiscountByName(IApplication app, IRuleContext context, string name)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria["name"] = name;
			searchCriteria["companyId"] = ActiveCompanyId;
			IBizObj retVal = app.appData["DA.eCom.GetCompanyCodedDiscountByName", searchCriteria] as IBizObj;

			return retVal;
		}

		public void deleteCodedDiscount(IApplication app, IRuleContext context, Guid pricingId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("id", pricingId);

			app.appData["DA.eCom.DeleteCompanyCodedDiscount"] = searchCriteria;
		}

		public void updateCodedDiscount(IApplication app, IRuleContext context, IBizObj pricing)
		{
			if (pricing.isNew) {
				pricing["companyId"] = ActiveCompanyId;
				app.appData["DA.eCom.AddCompanyCodedDiscount"] = pricing;
			}
			else {
				app.appData["DA.eCom.UpdateCompanyCodedDiscount"] = pricing;
			}
		}
		
		public IBizObjList getTaxDefinitions(IApplication app, IRuleContext context, Guid companyId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("companyId", companyId == null ? ActiveCompanyId : companyId);
			return app.appData["DA.eCom.GetCompanyTaxes", searchCriteria] as IBizObjList;
		}

		public void updateTaxDefinition(IApplication app, IRuleContext context, IBizObj tax)
		{
			if (tax.isNew) {
				tax["companyId"] = ActiveCompanyId;
				app.appData["DA.eCom.AddCompanyTax"] = tax;
			}
			else {
				app.appData["DA.eCom.UpdateCompanyTax"] = tax;
			}
		}

		public void setProductTaxes(IApplication app, IRuleContext context, Guid productId,
									IBizObjList taxesToRemove, IBizObjList taxesToAdd)
		{
			if (productId != null) {
				FlexiMap searchCriteria = new FlexiMap();
				searchCriteria.put("productId", productId);
				// One criteria map is reused: "productId" stays fixed while "taxId" is overwritten
				// for each tax, and each assignment is a separate DA call. Removals run before
				// additions.
				if (taxesToRemove != null)
					foreach (IBizObj tax in taxesToRemove) {
						searchCriteria.put("taxId", tax["id"]);
						app.appData["DA.eCom.DeleteProductTax"] = searchCriteria;
					}
				if (taxesToAdd != null)
					foreach (IBizObj tax in taxesToAdd) {
						searchCriteria.put("taxId", tax["id"]);
						app.appData["DA.eCom.AddProductTax"] = searchCriteria;
					}
				// Runs only when productId is set; a null productId makes the whole method do
				// nothing.
				context.RuleGroup.execute(context, "refreshProductTaxesAssociatedListCache", productId);
			}
		}

		public IBizObjList getProductQuantityDiscounts(IApplication app, IRuleContext context, Guid productId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("productId", productId);

			IBizObjList retVal = app.appData["DA.eCom.GetProductQuantityDiscounts", searchCriteria] as IBizObjList;

			return retVal;
		}

		public void setProductQuantityDiscounts(IApplication app, IRuleContext context, Guid productId, 
												IBizObjList pricingsToRemove, IBizObjList pricingsToAdd)
		{
			// Same pattern as setProductTaxes, keyed by "pricingId"; any failure is rethrown
			// wrapped in an eComException.
			try
			{
				if (productId != null) {
					FlexiMap searchCriteria = new FlexiMap();
					searchCriteria.put("productId", productId);
					if (pricingsToRemove != null) {
						foreach (IBizObj pricing in pricingsToRemove) {
							searchCriteria.put("pricingId", pricing["id"]);
							app.appData["DA.eCom.DeleteProductQuantityDiscount"] = searchCriteria;
						}
					}
					if (pricingsToAdd != null) {
						foreach (IBizObj pricing in pricingsToAdd) {
							searchCriteria.put("pricingId", pricing["id"]);
							app.appData["DA.eCom.AddProductQuantityDiscount"] = searchCriteria;
						}
					}
					context.RuleGroup.execute(context, "refreshProductQuantityDiscountsAssociatedListCache", productId);
				}
			}
			catch (Exception e)
			{
				throw new eComException("Error executing setProductpricing.", e);
			}
		}

		public IBizObjList getProductCodedDiscounts(IApplication app, IRuleContext context, Guid productId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("productId", productId);

			IBizObjList retVal = app.appData["DA.eCom.GetProductCodedDiscounts", searchCriteria] as IBizObjList;

			return retVal;
		}

		public void setProductCodedDiscounts(IApplication app, IRuleContext context, Guid productId, 
												IBizObjList pricingsToRemove, IBizObjList pricingsToAdd)
		{
			try
			{
				if (productId != null) {
					FlexiMap searchCriteria = new FlexiMap();
					searchCriteria.put("productId", productId);
					if (pricingsToRemove != null) {
						foreach (IBizObj pricing in pricingsToRemove) {
							searchCriteria.put("pricingId", pricing["id"]);
							app.appData["DA.eCom.DeleteProductCodedDiscount"] = searchCriteria;
						}
					}
					if (pricingsToAdd != null) {
						foreach (IBizObj pricing in pricingsToAdd) {
							searchCriteria.put("pricingId", pricing["id"]);
							app.appData["DA.eCom.AddProductCodedDiscount"] = searchCriteria;
						}
					}
					context.RuleGroup.execute(context, "refreshProductCodedDiscountsAssociatedListCache", productId);
				}
			}
			catch (Exception e)
			{
				throw new eComException("Error executing setProductCodedDiscounts.", e);
			}
		}

		public void removeAllProductCodedDiscounts(IApplication app, IRuleContext context, Guid productId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria["productId"] = productId;
			// This call uses the indexer that takes criteria, not assignment, and casts its result
			// to int.
			int retVal = (int)app.appData["DA.eCom.DeleteAllCodedDiscountsForProduct", searchCriteria];
			context.RuleGroup.execute(context, "refreshProductCodedDiscountsAssociatedListCache", productId);
		}

		public void addCodedDiscountToProduct(IApplication app, IRuleContext context, Guid productId, Guid codeId)
		{
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria["productId"] = productId;
			searchCriteria["pricingId"] = codeId;
			// Uses the same DA entry as the add path in setProductCodedDiscounts, but through the
			// indexer, adding a single code to the product.
			int retVal = (int)app.appData["DA.eCom.AddProductCodedDiscount", searchCriteria];
			context.RuleGroup.execute(context, "refreshProductCodedDiscountsAssociatedListCache", productId);
		}
		#endregion

		#region RowProcessor Event Driven BizRules
		/// <summary>
		/// The sales order is expected at inputParams[2]; each of its items is checked against that
		/// order, so no order lookup happens per item. Nothing is done when that parameter is not
		/// an IBizObj.
		/// </summary>
		public void updateSalesOrderCheckDiscounts(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
		{
			IBizObj salesOrder = inputParams[2] as IBizObj;

			if (salesOrder != null) {
				foreach (IBizObj orderItem in (IBizObjList)salesOrder["items"])
					checkOrderItemDiscounts(app, context, orderItem, salesOrder);
			}
		}

		/// <summary>
		/// The order item arrives as resultValue; passing a null order makes
		/// checkOrderItemDiscounts fetch the current sales order. The same item is returned.
		/// </summary>
		public IBizObj updateSalesOrderItemQuantityDiscounts(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
		{
			IBizObj orderItem = resultValue as IBizObj;

			if (orderItem != null)
				checkOrderItemDiscounts(app, context, orderItem, null);

			return orderItem;
		}

		public void checkOrderItemDiscounts(IApplication app, IRuleContext context, IBizObj orderItem, IBizObj salesOrder)
		{
			bool dirty = false;

			if (salesOrder == null) {
				// With no order supplied, the current one is fetched through
				// getCurrentSalesOrderDetails.
				IResults soResults = context.RuleGroup.execute(context, "getCurrentSalesOrderDetails");
				salesOrder = soResults.CallResults as IBizObj;
			}

			int orderItemQuantity = (int)orderItem["quantity"];
			decimal orderItemPricePer = (decimal)orderItem["product.sellPrice"];

			// deal with quantity discounts first
			IBizObjList quantityDiscounts = context.RuleGroup.execute(context, "getProductQuantityDiscounts", orderItem["product.id"]).CallResults as IBizObjList;
			if (quantityDiscounts != null) {
				foreach (IBizObj qtyDiscount in quantityDiscounts) {
					int discountQty = (int)qtyDiscount["quantity"];

					// For reservation orders, the nights stayed and the normal nights total
					// replace the item quantity and unit price in every comparison and calculation
					// below.
					if (salesOrder.containsField("reservation")) {
						orderItemQuantity = (int)salesOrder["reservation.numDaysStay"];
						orderItemPricePer = (decimal)salesOrder["reservation.normalNightsTotal"];
					}
					string bizRuleCalculator = (string)qtyDiscount["bizRuleCalculator"];
					if (!Cmn.IsEmpty(bizRuleCalculator)) {
						// A discount with a bizRuleCalculator delegates to that rule and neither
						// sets dirty nor stops the loop, so later discounts are still tried.
						IResults doCalcResults = context.RuleGroup.execute(context, bizRuleCalculator, salesOrder, orderItem, qtyDiscount);
					}
					else {
						if (orderItemQuantity >= discountQty) {		// we found our match
							decimal baseDiscount = (decimal)qtyDiscount["baseDiscount"];
							decimal percentCost = (decimal)qtyDiscount["percentCost"];
							decimal calcCost = orderItemPricePer;
							calcCost -= baseDiscount;
							// Example: price 20, baseDiscount 2, percentCost 10 gives 20 - 2 = 18,
							// then 18 - 1.8 = 16.2, so savings are 3.8 and price becomes 16.2.
							calcCost -= (calcCost * (percentCost / 100));
							decimal savings = orderItemPricePer - calcCost;
							orderItem["price"] = orderItemPricePer - savings;   // this will apply any quantity discount per item.
							dirty = true;
							string descString = string.Format("{0} applied for savings of {1}", qtyDiscount["name"],
										savings.ToString("N"));
							((INameAddressSupport)orderItem).get("description.replaceItem", "discount", descString);
							break;
						}
					}
				}
			}
			// When no quantity discount was applied but the item has a description, its "discount"
			// entry is removed and the item is marked for saving.
			if ((!dirty) && (!Cmn.IsEmpty(orderItem["description"]))) {
				((INameAddressSupport)orderItem).get("description.removeItem", "discount");
				dirty = true;
			}
			// now do codedDiscounts if there is a code, or the salesOrders' discount code property is dirty.
			if ((!Cmn.IsEmpty(salesOrder["discountCode"])) || (salesOrder.isDirty("discountCode"))) {
				dirty = true;
				FlexiMap findParams = new FlexiMap();
				findParams["productId"] = orderItem["product.id"];
				findParams["code"] = salesOrder["discountCode"];
				IBizObj qtyDiscount = app.appData["DA.eCom.GetProductCodedDiscountFromCode", findParams] as IBizObj;
				if (qtyDiscount != null) {
					string bizRuleCalculator = (string)qtyDiscount["bizRuleCalculator"];
					if (!Cmn.IsEmpty(bizRuleCalculator)) {
						IResults doCalcResults = context.RuleGroup.execute(context, bizRuleCalculator, salesOrder, orderItem, qtyDiscount);
					}
					else {
						decimal baseDiscount = (decimal)qtyDiscount["baseDiscount"];
						decimal percentCost = (decimal)qtyDiscount["percentCost"];
						// The coded price is computed from the undiscounted unit price, not from
						// any quantity-discounted price, so when both apply the coded result
						// replaces it.
						decimal calcCost = orderItemPricePer;
						calcCost -= baseDiscount;
						calcCost -= (calcCost * (percentCost / 100));
						decimal savings = orderItemPricePer - calcCost;
						orderItem["price"] = calcCost;
						// Savings in the description are multiplied by the item's own "quantity"
						// field, even for reservation orders.
						string descString = string.Format("{0} applied for savings of {1}", qtyDiscount["name"],
									(savings * (int)orderItem["quantity"]).ToString("N"));
						((INameAddressSupport)orderItem).get("description.replaceItem", "codedDiscount", descString);
					}
				}
				else if (!orderItem.isDirty("price"))		// if it is dirty, we don't want to mess with it.
					orderItem["price"] = orderItemPricePer;
			}
			// The item is written back only when something above changed.
			if (dirty)
				app.appData["DA.eCom.UpdateSalesOrderItem"] = orderItem;
		}
		#endregion

		#region RowProcessor Support BizRules (Tertiary mostly)
		/// <summary>
		/// Rebuilds the cached text of the product's coded discounts from their "name" fields into
		/// "codedDiscListText"; the setters above call this after changing associations.
		/// </summary>
		public void refreshProductCodedDiscountsAssociatedListCache(IApplication app, IRuleContext context, Guid bizObjId)
		{
			IResults results = context.RuleGroup.execute(context, "getProductCodedDiscounts", bizObjId);
			IBizObjList retList = results.CallResults as IBizObjList;
			results = context.RuleGroup.execute(context, "updateAssociatedListCacheText", bizObjId, retList, "name", "codedDiscListText");
		}

		public void refreshProductTaxesAssociatedListCache(IApplication app, IRuleContext context, Guid bizObjId)
		{
			IResults results = context.RuleGroup.execute(context, "getProductTaxes", bizObjId);
			// Same rebuild for taxes, taking the list from a rule named getProductTaxes and
			// writing into "taxListText".
			results = context.RuleGroup.execute(context, "updateAssociatedListCacheText", bizObjId,
												results.CallResults as IBizObjList, "name", "taxListText");
		}

		public void refreshProductQuantityDiscountsAssociatedListCache(IApplication app, IRuleContext context, Guid bizObjId)
		{
			IResults results = context.RuleGroup.execute(context, "getProductQuantityDiscounts", bizObjId);
			IBizObjList retList = results.CallResults as IBizObjList;
			// Same rebuild for quantity discounts, writing into "quantityDiscListText".
			results = context.RuleGroup.execute(context, "updateAssociatedListCacheText", bizObjId,
												retList, "name", "quantityDiscListText");
		}
		#endregion
	}
}
