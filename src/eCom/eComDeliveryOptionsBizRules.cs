using System;
using Swaf;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;
using Alronia;
using Guid = Swaf.BGuid.Guid;


namespace eCom
{
  ///<summary>
  /// Delivery Options business rules for the eCommerce objects (particularly services rendered).
  ///</summary>
  public class eComDeliveryOptionsBizRules : BaseBizRules
  {

    public void clearDeliveryOptionsCache(IApplication app, IRuleContext context)
    {
    }

    /// <summary>
    ///   Get the delivery options for the specified sales order.
    /// </summary>
    /// <param name="app">  A reference to the SWAF application instance. </param>
    /// <param name="context">  The context. </param>
    /// <param name="salesOrder">  The sales order. </param>
    /// <param name="forceGet">  true to force get. </param>
    /// <returns>  The sales order delivery options. </returns>
    public IBizObj getSalesOrderDeliveryOptions(IApplication app, IRuleContext context, IBizObj salesOrder, bool forceGet)
    {
      // The session key "DeliveryOptions" is shared with postSalesOrderChange, which clears it,
      // and getDeliveryOptionsDisplayName, which tests it, so all three must use the same name.
      IBizObj rc = app.sessionData["DeliveryOptions"] as IBizObj;
      // Note that we only use a cached rc when the force flag is not set.
      if (rc == null || forceGet)
      {
        // Initialize our return value.
        rc = app.bizObjMgr.create("eComDeliveryOptions");
        IBizObjList deliveryOptions = rc["options"] as IBizObjList;
        IBizObjList deliveryErrors = rc["errors"] as IBizObjList;

        // One shippable line item is enough to turn delivery on; an order with no items or only
        // NotShippable products leaves "enable" false and returns without a provider call.
        bool shippable = false;
        // Pre-check shippable or not, to reduce execution burden.
        foreach (IBizObj li in salesOrder["items"] as IBizObjList)
        {
          ShippingBoxOption shipOption = ((ShippingBoxOption)li["product.shippingBoxOption"]);
          if (shipOption != ShippingBoxOption.NotShippable)
          {
            shippable = true;
            break;
          }
        }
        rc["enable"] = shippable;

        // Only the shippable branch stores the result in session, so a non-shippable order is
        // rebuilt on every call even when forceGet is false.
        if (shippable)
        {
          // Calc the order in-core immediately.
          IResults rcCompProv = context.RuleGroup.execute("getCompanyDeliveryProviders");
          IBizObjList providers = rcCompProv.CallResults as IBizObjList;
          IRuleGroup ruleGrp = null;
          // The first provider creates the async rule group and the later ones are queued on it,
          // so all providers' shipping method rules run in parallel and are awaited together.
          foreach (IBizObj provider in providers)
          {
            // all get<ProviderType>ShippingMethods rule names have the same parameters. If they do not
            // exist, it will be signalled below as an error.
            if (ruleGrp == null)
              ruleGrp = app.ruleMgr.executeAsync("get" + provider["bizObjType"] + "ShippingMethods", null, null, provider, salesOrder);
            else
              ruleGrp.executeAsync("get" + provider["bizObjType"] + "ShippingMethods", null, null, provider, salesOrder);
          }

          // With no company providers there is no rule group, so options stay empty and no result
          // gathering or free-option reordering happens.
          if (ruleGrp != null)
          {
            ruleGrp.waitForCompletion(false);
            // A provider result that is not a biz object, or that lacks "options" or "errors", is
            // skipped rather than failing the whole lookup.
            for (int i = 0; i < ruleGrp.numberOfResults; i++)
            {
              IBizObj results = ruleGrp.getCallResults(i) as IBizObj;
              if (results != null)
              {
                IBizObjList methods = results["options"] as IBizObjList;
                if (methods != null)
                {
                  foreach (IBizObj meth in methods)
                    deliveryOptions.Add(meth);
                }
                IBizObjList errors = results["errors"] as IBizObjList;
                if (errors != null)
                {
                  foreach (IBizObj err in errors)
                    deliveryErrors.Add(err);
                }
              }
            }
            // Move the FREE option to the end.
            // This is necessary since free options usually have a large weight and
            // without something to indicate that this should be the last option
            // its going to end up being the first when sorted ascending.
            IBizObj freeMethod = null;
            // Only the first option whose name contains "free" (any case) is moved to the end;
            // later free options keep their place. The loop breaks right after the move because
            // removeAt and Add shift the indexes.
            for (int i = 0; i < deliveryOptions.numElements; i++)
              if (((String)deliveryOptions[i]["deliveryMethodName"]).ToLower().Contains("free"))
              {
                freeMethod = deliveryOptions[i];
                deliveryOptions.removeAt(i);
                deliveryOptions.Add(freeMethod);
                break;
              }
          }

          // Ok the tricky bit now. We have to evaluate all the extra handling charges and do so
          // with regards to the delivery option itself...
          IResults orderProviderHandlingFeesResults = context.RuleGroup.execute("getOrderHandlingFees");
          IBizObjList handlingFees = orderProviderHandlingFeesResults.CallResults as IBizObjList;
          // An option-specific fee stops the search at once, while a provider-wide fee (blank
          // method name) is only kept as a fallback; if several blank-name fees match, the last
          // one seen wins. The fees of no provider are the general ones that the order itself carries.
          foreach (IBizObj deliveryOption in deliveryOptions)
          {
            IBizObj generalProviderFee = null;
            IBizObj specificProviderFee = null;
            foreach (IBizObj handlingFee in handlingFees)
              if (handlingFee["provider.id"] != null && ((Guid)handlingFee["provider.id"]).CompareTo(deliveryOption["provider.id"]) == 0)
              {
                // Handling fees are specified per option (named), or for all options for a
                // given provider(no name).
                if (String.Compare((string)handlingFee["deliveryMethodName"], (string)deliveryOption["deliveryMethodName"], true) == 0)
                {
                  specificProviderFee = handlingFee;
                  break;
                }
                else if (Cmn.IsEmpty(handlingFee["deliveryMethodName"]))
                {
                  generalProviderFee = handlingFee;
                }
              }

            if (specificProviderFee == null && generalProviderFee != null)
              specificProviderFee = generalProviderFee;
            
            // Evaluate handling fee, if one was found.
            if (specificProviderFee != null)
            {
              decimal handling = 0M;
              string customHandlingRule = (String)specificProviderFee["bizRuleCalculator"];
              // A named calculator rule takes the place of the base plus percent formula, and a
              // result that is not a decimal adds nothing, so handling stays 0.
              if (!Cmn.IsEmpty(customHandlingRule))
              {
                IResults callResult = context.RuleGroup.execute(context, customHandlingRule, salesOrder, deliveryOption, specificProviderFee);
                if (callResult.CallResults is decimal)
                {
                  decimal customHandling = (decimal)callResult.CallResults;
                  handling += customHandling;
                }
              }
              else
              {
                handling += (decimal)specificProviderFee["baseFee"];
                // Percent cost is given on a 0-100 scale, so a 10.00 base fee with 5% of a 40.00
                // delivery total gives 10.00 + 2.00 = 12.00.
                handling += (decimal)deliveryOption["total"] * ((decimal)specificProviderFee["percentCost"] / 100.0M);
              }
              deliveryOption["handlingTotal"] = handling;
            }
          }
          app.sessionData.put("DeliveryOptions", rc);
        }
      }
      return rc;
    }

    /// <summary>
    ///   Updates the sales order delivery option.
    /// </summary>
    /// <param name="app">            A reference to the SWAF application instance. </param>
    /// <param name="context">        The context. </param>
    /// <param name="salesOrder">     The sales order. </param>
    /// <param name="deliveryOption"> The delivery option. </param>
    public void updateSalesOrderDeliveryOption(IApplication app, IRuleContext context, IBizObj salesOrder, IBizObj deliveryOption)
    {
      FlexiMap data = new FlexiMap();
      data["order"] = salesOrder;
      data["delivery"] = deliveryOption;
      // DateTime.MinValue stands for no pickup date and is stored as null.
      data["pickupDate"] = (DateTime.MinValue.CompareTo(deliveryOption["pickupDate"]) == 0 ? null : deliveryOption["pickupDate"]);
      data["calculatedDate"] = DateTime.UtcNow;

      // The existing delivery and suggested boxes are always deleted first, so each call replaces
      // them; a delivery option with no id only clears them and adds no delivery row.
      app.appData.put("DA.eCom.DeleteOrderDelivery", data);
      if (deliveryOption["id"] != null)
        app.appData.put("DA.eCom.AddOrderDelivery", data);
      app.appData.put("DA.eComShipping.DeleteOrderSuggestedDeliveryBoxItems", data);
      app.appData.put("DA.eComShipping.DeleteOrderSuggestedDeliveryBoxes", data);
     
      IBizObjList shippingBoxes = (IBizObjList)deliveryOption["shippingBoxes"];
      // The same map is reused for every insert, so box fields are overwritten on each pass and
      // box numbers count up from 1 in list order.
      data["suggested"] = true;
      int boxNumber = 0;
      foreach (IBizObj boxPacking in shippingBoxes)
      {
        data["box"] = boxPacking;
        data["boxNumber"] = ++boxNumber;
        // Each box gets a fresh id before its items are added, and the items refer to it through
        // the shared map.
        data["orderShipBoxId"] = new Guid();
        app.appData.put("DA.eComShipping.AddOrderShippingBox", data);

        foreach (IBizObj boxItem in (IBizObjList)boxPacking["products"])
        {
          data["itemId"] = new Guid();
          data["product"] = boxItem;
          app.appData.put("DA.eComShipping.AddOrderShippingBoxItem", data);
        }
      }
    }

    /// <summary>
    ///   Executes the sales order delivery method details.
    /// </summary>
    /// <param name="app">         A reference to the SWAF application instance. </param>
    /// <param name="context">     The context. </param>
    /// <param name="resultValue"> The result value. </param>
    /// <param name="inputParams"> The input parameters. </param>
    public IBizObj getSalesOrderDeliveryMethodDetails(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
    {
      IBizObj salesOrder = resultValue as IBizObj;
      if (salesOrder != null)
      {
        FlexiMap criteria = new FlexiMap();
        criteria["orderId"] = salesOrder["id"];

        IBizObj delivery = app.appData["DA.eCom.GetOrderDelivery", criteria] as IBizObj;
        if (delivery != null)
          salesOrder["delivery"] = delivery;
      }
      return salesOrder;
    }

    /// <summary>
    /// This post rule is used to ensure that there is a delivery option associated with this sales order,
    /// if one is not already set.
    /// </summary>
    /// <param name="app">          A reference to the SWAF application instance. </param>
    /// <param name="context">      The rule context. </param>
    /// <param name="resultValue">  Not specified, unused. </param>
    /// <param name="inputParams">  Not specified, unused. </param>
    public void postSalesOrderChange(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
    {
      // Reset our cached base results so we always get newly calc data.
      app.sessionData.put("DeliveryOptions", null);

      // The second parameter is the unique id of the affected sales order.
      Guid orderId = inputParams[2] as Guid;
      // inputParams[2] must be a Guid; any other type leaves orderId null and the rule does
      // nothing beyond clearing the cache.
      if (orderId != null)
      {
        IResults results = context.RuleGroup.execute("getSalesOrderDetails", (Guid)inputParams[2]);
        IBizObj salesOrder = results.CallResults as IBizObj;
        if (salesOrder != null)
        {
          results = context.RuleGroup.execute("getArticleIdFromUniqueTitle", "ecom_sysStatus_Open", null);
          // Delivery is only rechecked while the order is still in the open status.
          if (((Guid)salesOrder["status.id"]).CompareTo(results.CallResults) == 0)
          {
            // forceGet is true so the recalculation ignores the cache, even though it was cleared
            // just above.
            results = context.RuleGroup.execute(context, "getSalesOrderDeliveryOptions", salesOrder, true);
            IBizObj currentSalesOptions = results.CallResults as IBizObj;
            if (currentSalesOptions != null)
            {
              // Brute check to see the current options still contain the selected one, and its "same" in
              // both sets.
              IBizObjList options = (IBizObjList)currentSalesOptions["options"];
              if (options != null && options.numElements > 0)
              {
                foreach (IBizObj option in options)
                  if (((IComparable)option["provider.id"]).CompareTo(salesOrder["delivery.provider.id"]) == 0
                    && ((IComparable)option["deliveryMethodName"]).CompareTo(salesOrder["delivery.deliveryMethodName"]) == 0)
                  {
                    // A matching option with an unchanged total leaves the stored delivery as it
                    // is.
                    if (((IComparable)option["total"]).CompareTo(salesOrder["delivery.total"]) != 0)
                    {
                      salesOrder["delivery"] = option;
                      results = BaseBizRule.App.ruleMgr.execute(context, "updateSalesOrderDeliveryOption", salesOrder, option);
                      return;
                    }
                    return;
                  }
              }
            }

            // If we get here, the associated delivery option was not updated above, so any
            // stored delivery is dropped.
            FlexiMap provSrchCritera = new FlexiMap();
            provSrchCritera[("order")] = salesOrder;
            // In this context, we can simply delete all the associated delivery rows. The "UI" will
            // force a recalc/reselect of the option.
            int delRowCount = (int)app.appData["DA.eCom.DeleteOrderDelivery", provSrchCritera];
          }
        }
      }
    }

    public string getDeliveryOptionsDisplayName(IApplication app, IRuleContext context, IBizObj orderInfo, Privileges editPriv,
      string parentBPIds, string pageName)
    {
      string rc = "";
      if (orderInfo != null)
      {
        // The display name is only returned once delivery options have been worked out and cached
        // in this session.
        if (app.sessionData["DeliveryOptions"] != null)
          rc = "eCom.Gui.AspNet.DeliveryMethodOptionsDisplay";
      }
      return rc;
    }

    /// <summary>
    ///   Get list of Delivery method providers associated with the active company.
    /// </summary>
    /// <param name="app">      A reference to the SWAF application instance. </param>
    /// <param name="context">  The context. </param>
    /// <returns>  The company delivery providers. </returns>
    public IBizObjList getCompanyDeliveryProviders(IApplication app, IRuleContext context)
    {
      FlexiMap searchCriteria = new FlexiMap();
      searchCriteria["companyId"] = ActiveCompanyId;
      return app.appData["DA.eCom.GetCompanyDeliveryProviders", searchCriteria] as IBizObjList;
    }
  }
}
