/*
 * Stores rate-table shipping settings, meaning delivery options and their facets, through named
 * data-access requests, and prices an order against them. The save rules pass the business object
 * straight through and choose add or update by isNew, while reads and deletes build an argument
 * map. getRateTableShippingMethods loads the rate table options for the order's warehouse and
 * picks a facet for each, by delivery country or by distance. It hands the chosen facet to
 * setupOptionCost, which adds one priced option to the returned list. Distance rating may first
 * geocode the delivery address over HTTP and pass it to the updateAddress rule.
 */
using System;
using System.Net;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Alronia;
using Swaf;
using Swaf.Mapping;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using ShipBoxCalc;
using BGuid = Swaf.BGuid;
using LitJson;


namespace eComShipping
{
	/// <summary>
	/// How a rate table option picks its facet: by the delivery country or by distance from the
	/// warehouse.
	/// </summary>
	public enum RateType { Location, Radius }

	public class ShippingRateTableBizRules : BaseBizRules
	{
		/// <summary>
		/// Only the active company's id is sent, so the list holds that company's rate table
		/// options and applies no other filter.
		/// </summary>
		public IBizObjList getRateTableDeliveryOptions(IApplication app, IRuleContext context)
		{
			FlexiMap args = new FlexiMap();
			args["companyId"] = ActiveCompanyId;

			IBizObjList options = app.appData.get("DA.eComShipping.GetRateTableDeliveryOptions", args) as IBizObjList;

			return options;
		}

        /// <summary>
        /// Looks up one option by its id alone.
        /// </summary>
        public IBizObj getRateTableDeliveryOption(IApplication app, IRuleContext context, BGuid.Guid id)
        {
            FlexiMap args = new FlexiMap();
            args["id"] = id;

            IBizObj option = app.appData.get("DA.eComShipping.GetRateTableDeliveryOption", args) as IBizObj;

            return option;
        }

		/// <summary>
		/// The option object itself is the data-access argument; isNew picks the add request,
		/// otherwise the update request runs.
		/// </summary>
		public void updateRateTableDeliveryOption(IApplication app, IRuleContext context, IBizObj option)
		{ 
			int result = 0;
			if ( option.isNew )
				result = (int)app.appData.get("DA.eComShipping.AddRateTableDeliveryOption", option);
			else
				result = (int)app.appData.get("DA.eComShipping.UpdateRateTableDeliveryOption", option);
		}

        public void deleteRateTableDeliveryOption(IApplication app, IRuleContext context, BGuid.Guid id)
        {
            FlexiMap args = new FlexiMap();
            args["id"] = id;
            int result = (int)app.appData.get("DA.eComShipping.DeleteRateTableDeliveryOption", args);
        }

        /// <summary>
        /// Facets are looked up by their parent option's id rather than by company.
        /// </summary>
        public IBizObjList getRateTableOptionFacets(IApplication app, IRuleContext context, BGuid.Guid optionId)
        {
            FlexiMap args = new FlexiMap();
            args["optionId"] = optionId;

            IBizObjList options = app.appData.get("DA.eComShipping.GetRateTableOptionFacets", args) as IBizObjList;

            return options;
        }

		/// <summary>
		/// Uses the same add-or-update split as for options, applied to a single facet.
		/// </summary>
		public void updateRateTableOptionFacet(IApplication app, IRuleContext context, IBizObj option)
		{ 
			int result = 0;
			if ( option.isNew )
				result = (int)app.appData.get("DA.eComShipping.AddRateTableOptionFacet", option);
			else
				result = (int)app.appData.get("DA.eComShipping.UpdateRateTableOptionFacet", option);
		}

        public void deleteRateTableOptionFacet(IApplication app, IRuleContext context, BGuid.Guid id)
        {
            FlexiMap args = new FlexiMap();
            args["id"] = id;
            int result = (int)app.appData.get("DA.eComShipping.DeleteRateTableOptionFacet", args);
        }

		/// <summary>
		/// Each rate table option adds at most one entry to options, because matching stops at the
		/// first qualifying facet. An option whose rate type is neither Location nor Radius, or
		/// that finds no qualifying facet, adds nothing, so the result can hold zero options.
		/// </summary>
		public IBizObj getRateTableShippingMethods(IApplication app, IRuleContext context, IBizObj providerInfo, IBizObj order)
		{
			IResults results = null;

			IBizObj deliveryOption = app.bizObjMgr.create("eComDeliveryOptions");
			IBizObjList options = deliveryOption.get("options") as IBizObjList;
			IBizObjList errors = deliveryOption.get("errors") as IBizObjList;

			//Get our shipping boxes
			List<Box> boxes = new List<Box>();

			FlexiMap args = new FlexiMap();
			// The warehouse id is read through the order's sourceWarehouse path, and the company
			// id is sent with it.
			args["warehouseId"] = order.get("sourceWarehouse.id");
			args["companyId"] = ActiveCompanyId;

			IBizObjList rateTableOptions = app.appData.get("DA.eComShipping.GetRateTableOptionsForWarehouse", args) as IBizObjList;

			foreach (IBizObj rateTableOption in rateTableOptions)
			{
				// The stored rate type is compared as an int, so by declaration order Location
				// matches 0 and Radius matches 1.
				int rateType = (int)rateTableOption.get("rateType");

				if (rateType == (int)RateType.Location)
				{
					//We need to see if they have a facet configured for the state or not
					string regionCode = (string)order.get("orderContact.defaultAddress.country.regionCode");

					// If the contact's default address has no country region code, a Location
					// option yields no delivery option.
					if (!Cmn.IsEmpty(regionCode))
					{
						foreach (IBizObj facet in (IBizObjList)rateTableOption.get("facets"))
						{
							// The first facet in list order that matches the delivery country and
							// whose minimum order amount the subtotal meets is used. For example,
							// with facets for the delivery country whose minimums are 100 and then
							// 0, a subtotal of 50 skips the first and uses the second.
							if (regionCode.CompareTo(facet.get("country.regionCode")) == 0 )
							{
								if ((decimal)facet.get("minOrderAmount") <= (decimal)order.get("subTotal")) 
								{
									//Calculate the shipping
									setupOptionCost(order, rateTableOption, providerInfo, facet, options);
									// Leaving the facet loop here keeps this rate table option to
									// a single priced entry.
									break;
								}
								else
									continue;
							}
						}
					}
				}
				else if (rateType == (int)RateType.Radius)
				{
					//We need to calc the distance between the delivery address and the warehouse address 
					// and find which rate is at or under our value.
					IBizObj deliverToAddress = (IBizObj)order.get("orderContact.defaultAddress");
					// Coordinates stay as strings and are parsed only when the distance is
					// computed.
					string deliverToLongitude = (string)deliverToAddress.get("longitude");
					string deliverToLatitude = (string)deliverToAddress.get("latitude");

					//Check if we're missing lon and lat - so we can do the lookup
					if (!Cmn.IsEmpty(deliverToAddress.get("street1")) && !Cmn.IsEmpty(deliverToAddress.get("city"))
						&& !Cmn.IsEmpty(deliverToAddress.get("stateProvince")) && !Cmn.IsEmpty(deliverToAddress.get("zipCode"))
						&& !Cmn.IsEmpty(deliverToAddress.get("country.regionCode"))
						&& (Cmn.IsEmpty(deliverToLongitude) || Cmn.IsEmpty(deliverToLatitude)))
					{
						// Geocoding runs only when street, city, state, zip and country are all
						// filled in and at least one coordinate is missing. Each address part is
						// URL-escaped, and the company's map key setting fills the key parameter.
						string googleServiceURL = app.resMgr.resolve("$GeoCodeServiceUrl$") + "?q={0},+{1},+{2},+{3},+{4}&output=json&oe=utf8&sensor=false&key={5}";
						string query = string.Format(googleServiceURL, Uri.EscapeDataString(Convert.ToString(deliverToAddress.get("street1"))), Uri.EscapeDataString(Convert.ToString(deliverToAddress.get("city"))), Uri.EscapeDataString(Convert.ToString(deliverToAddress.get("stateProvince"))), 
							Uri.EscapeDataString(Convert.ToString(deliverToAddress.get("zipCode"))), Uri.EscapeDataString(Convert.ToString(deliverToAddress.get("country.regionCode"))), ActiveCompany.get("settings.googleMapKey"));

						// The request is synchronous, and a network failure or an error status
						// throws out of the whole rule.
						HttpWebRequest geoRequest = (HttpWebRequest)WebRequest.Create(query);
						string json;
						using (HttpWebResponse geoResponse = (HttpWebResponse)geoRequest.GetResponse())
							json = new StreamReader(geoResponse.GetResponseStream()).ReadToEnd();
						IDictionary deObj = JsonMapper.ToObject(json);
						if (deObj != null && deObj.Contains("Placemark"))
						{
							// Reads the Point coordinates of the first placemark, with index 0 as
							// longitude and index 1 as latitude. Without a Placemark entry the
							// address keeps whatever coordinates it already had.
							IList coordArray = (IList)((IDictionary)((IDictionary)((IList)deObj["Placemark"])[0])["Point"])["coordinates"];
							if (coordArray != null)
							{
								deliverToLongitude = coordArray[0].ToString();
								deliverToLatitude = coordArray[1].ToString();
							}
						}
					}

					//Test if we finally got our values
					if (!Cmn.IsEmpty(deliverToLatitude) && !Cmn.IsEmpty(deliverToLongitude))
					{
						//Update the delivery addresses - though it won't be saved, we know it is valid for rating
						deliverToAddress.put("longitude", deliverToLongitude);
						deliverToAddress.put("latitude", deliverToLatitude);
						// The rule runs in the current rule context, so the address carries its
						// coordinates into updateAddress before the distance is computed.
						context.RuleGroup.execute(context, "updateAddress", deliverToAddress);

						//Get our warehouse address lat and lon
						IBizObj warehouseShippingAddress = order.get("sourceWarehouse.defaultAddress") as IBizObj;
						// The warehouse address must hold numeric latitude and longitude strings,
						// because double.Parse below throws on null, empty or non-numeric values.
						string warehouseLongitude = (string)warehouseShippingAddress.get("longitude");
						string warehouseLatitude = (string)warehouseShippingAddress.get("latitude");

						//Calc our distance 
						decimal orderDistance =  Convert.ToDecimal(GeoCodeCalc.CalcDistance(double.Parse(deliverToLatitude), double.Parse(deliverToLongitude), 
							double.Parse(warehouseLatitude), double.Parse(warehouseLongitude)));
						
						//Compare it to each facet, the options are already in sorted order
						foreach (IBizObj facet in (IBizObjList)rateTableOption.get("facets"))
						{
							// Facet distances act as upper bounds scanned in list order. For
							// example, with facets of 10, 25 and 50 and an order distance of 18,
							// the 10 facet is skipped and 25 is tried; if the subtotal is below
							// 25's minimum, the scan goes on to 50.
							decimal distance = (decimal)facet.get("distance.amount");
							if (orderDistance <= distance)
							{
								//continue to check subtotals
								if ((decimal)facet.get("minOrderAmount") <= (decimal)order.get("subTotal")) 
								{
									//Calculate the shipping
									setupOptionCost(order, rateTableOption, providerInfo, facet, options);
									break;
								}
								else
									continue;
							}
						}
					}

				}
			}
			return deliveryOption;
		}

		/// <summary>
		/// Computes the boxes for the order under this rate table option and adds one option to the
		/// list. Each box adds its base cost, plus percentCost percent of that cost, plus
		/// baseAddOn. For example, boxes costing 10 and 20 with percentCost 5 and baseAddOn 2 give
		/// (10 + 0.5 + 2) + (20 + 1 + 2) = 35.5.
		/// </summary>
		protected void setupOptionCost(IBizObj order, IBizObj rateTableOption, IBizObj providerInfo, IBizObj facet, IBizObjList options)
		{
			//Calculate the shipping
			IBizObjList shippingBoxes = SalesOrderShippingBoxCalculator.calcShippingBoxes(order, (BGuid.Guid)rateTableOption.get("id"));

			//Add our option
			IBizObj option = options.insertNew();
			option.put("id", new BGuid.Guid());
			option.put("provider", providerInfo);
			option.put("shippingBoxes", shippingBoxes);
			// The rate table option's name becomes the delivery method name shown for this option.
			option.put("deliveryMethodName", rateTableOption.get("name"));

            // The total starts at zero, so an order that yields no boxes gets a shipping total of
            // 0.
            decimal shippingTotal = new decimal(0);

            foreach (IBizObj shippingBox in shippingBoxes)
            {
                decimal amount = (decimal)shippingBox.get("baseCost");
                shippingTotal = shippingTotal + amount;
                shippingTotal = shippingTotal + (amount * ((decimal)facet.get("percentCost") / 100));
                // baseAddOn is added once per box, not once per order.
                shippingTotal = shippingTotal + (decimal)facet.get("baseAddOn");
            }
			
			// The total is stored only after every box has been summed, so it matches the boxes
			// placed on the option above.
			option.put("shippingTotal", shippingTotal);
		}
	}
}
