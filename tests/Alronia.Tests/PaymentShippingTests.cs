using System;
using System.Net;
using System.Net.Sockets;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The commerce stand-in on a free port; the site's service addresses point at it.</summary>
	public class CommerceServices : IDisposable
	{
		public readonly CommerceStandIn.CommerceStandIn Services;

		public CommerceServices()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Services = new CommerceStandIn.CommerceStandIn(port);
			string root = "http://127.0.0.1:" + port;
			Swaf.Resource.ResourceManager resMgr = (Swaf.Resource.ResourceManager)TestSite.App.resMgr;
			foreach (string name in new string[] { "PayPalNvpUrl", "PayPalSandboxNvpUrl" })
				resMgr.defineMacro(name, root + "/nvp");
			foreach (string name in new string[] { "AuthorizeNetUrl", "AuthorizeNetSandboxUrl" })
				resMgr.defineMacro(name, root + "/gateway/transact.dll");
			resMgr.defineMacro("FedexRateServiceUrl", root + "/web-services/rate");
			resMgr.defineMacro("GeoCodeServiceUrl", root + "/maps/geo");
			// The Amazon product service address is read from AppDomain data, not from a resource
			// macro.
			AppDomain.CurrentDomain.SetData("AmazonEcsServiceUrl", root + "/onca/xml");
		}

		public void Dispose()
		{
			Services.Dispose();
		}
	}

	/// <summary>Payments, shipping, FedEx, product user forms and Amazon product info through their rules.</summary>
	[Collection("database")]
	public class PaymentShippingTests : AdminRuleTests, IClassFixture<CommerceServices>
	{
		readonly CommerceStandIn.CommerceStandIn m_services;

		static readonly BGuid.Guid Administrators = new BGuid.Guid("b0000000-0000-4000-8000-000000000001");
		static readonly BGuid.Guid PayPalPro = new BGuid.Guid("3C1F6E52-8A47-4D0B-9E1D-2B6A55C0A101");
		static readonly BGuid.Guid PayPalExpress = new BGuid.Guid("3C1F6E52-8A47-4D0B-9E1D-2B6A55C0A102");
		static readonly BGuid.Guid AuthorizeNet = new BGuid.Guid("3C1F6E52-8A47-4D0B-9E1D-2B6A55C0A103");
		static readonly BGuid.Guid Intuit = new BGuid.Guid("07480DEC-61EA-4b80-A47D-8519DC8A4451");

		public PaymentShippingTests(CommerceServices services)
			: base("ManageArticles", "ManageProducts", "ManageSalesOrders")
		{
			m_services = services.Services;
			// Every test starts with the gateways declining. Tests that want a payment to go
			// through set Pay themselves.
			m_services.Pay = false;
		}

		public override void Dispose()
		{
			// Reset so a test that ended with Pay on does not leave the next test's declines
			// paying.
			m_services.Pay = false;
			base.Dispose();
		}

		/// <summary>A saved product of inches and pounds, shipped by the given ShippingBoxOption.</summary>
		static IBizObj product(string title, int shipOption, decimal side, decimal pounds, object makerId = null, string makerPartId = null)
		{
			IBizObj p = App.bizObjMgr.create("eComProduct");
			p.put("manufacturer.id", makerId);
			p.put("manufacturerPartId", makerPartId);
			p.put("id", new BGuid.Guid());
			p.put("title", title);
			p.put("partId", fresh("P-"));
			p.put("sellPrice", 10m);
			p.put("shippingBoxOption", shipOption);
			p.put("weight.amount", pounds);
			p.put("weight.unit", "lb");
			foreach (string d in new string[] { "width", "length", "depth" })
			{
				p.put("dimensions." + d + ".amount", side);
				p.put("dimensions." + d + ".unit", "in");
			}
			// The first run adds the product. With isNew off, the second run is an update, which
			// stores the fields the add leaves out, such as the maker.
			run("updateProduct", p);
			p.isNew = false;
			run("updateProduct", p);
			return p;
		}

		/// <summary>An order of quantity items at price each, to a customer in Springfield, IL 62701.</summary>
		static IBizObj order(decimal price, int quantity, IBizObj product = null)
		{
			IBizObj o = App.bizObjMgr.create("eComSalesOrder");
			o.put("id", new BGuid.Guid());
			o.put("companyId", Main);
			IBizObj item = ((IBizObjList)o.get("items")).insertNew();
			item.put("id", new BGuid.Guid());
			if (product != null)
				item.put("product", product);
			item.put("product.title", "Widget");
			item.put("product.sellPrice", price);
			item.put("calculatedProductPartId", "W-1");
			item.put("quantity", quantity);
			item.put("price", price);
			foreach (string c in new string[] { "orderContact", "billingContact" })
			{
				o.put(c + ".firstName", "Ann");
				o.put(c + ".lastName", "Buyer");
				o.put(c + ".defaultAddress.street1", "1 Main St");
				o.put(c + ".defaultAddress.city", "Springfield");
				o.put(c + ".defaultAddress.stateProvince", "IL");
				o.put(c + ".defaultAddress.zipCode", "62701");
				o.put(c + ".defaultAddress.country.regionCode", "US");
				o.put(c + ".defaultAddress.country.englishName", "United States");
			}
			return o;
		}

		/// <summary>Sets the processor up for the main company with its configuration, open to the administrators.</summary>
		static void setUpProcessor(BGuid.Guid id, params string[] config)
		{
			IBizObj proc = (IBizObj)run("getPaymentProcessorDetails", id);
			proc.put("inUse", true);
			// Configuration comes as name, value pairs. An odd count reads past the end of the
			// array at config[i + 1] and throws.
			for (int i = 0; i < config.Length; i += 2)
				proc.put("companyConfiguration." + config[i], config[i + 1]);
			run("updateCompanyPaymentProcessor", proc);
			IBizObjList groups = (IBizObjList)run("getValidUserGroupsForPaymentProcessor", id);
			// The administrators group is added only when it is missing, so setting a processor up
			// in several tests adds no duplicate.
			if (groups.search("id", Administrators) == null)
			{
				IBizObjList add = App.bizObjMgr.createList("UserGroup");
				add.insertNew().put("id", Administrators);
				run("setPaymentProcessorUserGroups", id, null, add);
			}
		}

		/// <summary>The admin's option of the processor, with a card filled in.</summary>
		static IBizObj option(BGuid.Guid id, IBizObj salesOrder)
		{
			IBizObj proc = ((IBizObjList)run("getUserPaymentProcessorOptions", Admin, salesOrder)).search("id", id);
			proc.put("paymentInfo.cardType", "Visa");
			proc.put("paymentInfo.cardNumber", "4111 1111 1111 1111");
			proc.put("paymentInfo.nameOnCard", "Ann Buyer");
			proc.put("paymentInfo.securityCode", "123");
			// The expiry is given both as a date and as month and year digits: "052030" is May
			// 2030.
			proc.put("paymentInfo.expireDate", new DateTime(2030, 5, 1));
			proc.put("paymentInfo.expireDateValidateFormat", "052030");
			return proc;
		}

		[Fact]
		public void CardPaymentsAreDeclinedUntilTheGatewayPaysThenRecorded()
		{
			setUpProcessor(PayPalPro, "userName", "shop", "password", "secret", "signature", "sig");
			setUpProcessor(AuthorizeNet, "loginId", "shop", "tranKey", "key");
			// Two items at 12.50 make the 25.00 that both gateways are expected to be sent below.
			IBizObj o = order(12.50m, 2);

			foreach (BGuid.Guid id in new BGuid.Guid[] { PayPalPro, AuthorizeNet })
			{
				IBizObj declined = (IBizObj)run("updateSalesOrderPaymentTermInfo", o, option(id, o), false);
				Assert.False((bool)declined.get("paymentSuccessful"));
				Assert.False(string.IsNullOrEmpty((string)declined.get("error.longMessage")));
			}
			// A declined attempt records no payment on the order.
			Assert.Equal(0, ((IBizObjList)run("getSalesOrderPayments", o.get("id"))).numElements);

			m_services.Pay = true;
			IBizObj paid = (IBizObj)run("updateSalesOrderPaymentTermInfo", o, option(PayPalPro, o), false);
			Assert.True((bool)paid.get("paymentSuccessful"));
			Assert.Contains("AMT=25.00", m_services.LastPaymentRequest);
			Assert.Contains("CVV2=123", m_services.LastPaymentRequest);
			run("updateSalesOrderPaymentTermInfo", o, option(AuthorizeNet, o), false);
			Assert.Contains("x_amount=25.00", m_services.LastPaymentRequest);
			Assert.Contains("x_card_code=123", m_services.LastPaymentRequest);

			IBizObjList payments = (IBizObjList)run("getSalesOrderPayments", o.get("id"));
			Assert.Equal(2, payments.numElements);
			Assert.Equal(25.00m, payments[0].get("amount"));
			Assert.Equal("PayPal Website Payments Pro", payments[0].get("paymentProcessor.title"));
			// Only the last four card digits are kept; the other twelve are masked.
			Assert.Equal("************1111", payments[0].get("details.cardNumber"));
			// the card security code is sent, never stored
			Assert.True(string.IsNullOrEmpty((string)payments[0].get("details.securityCode")));
			Assert.True(string.IsNullOrEmpty((string)payments[1].get("details.securityCode")));
			Assert.Equal("Authorize.Net", payments[1].get("paymentProcessor.title"));
			Assert.False(string.IsNullOrEmpty((string)payments[1].get("details.transactionId")));
		}
			[Fact]
		public void ExpressCheckoutHandsOutATokenThenPaysWhenTheGatewayPays()
		{
			setUpProcessor(PayPalExpress, "userName", "shop", "password", "secret", "signature", "sig");
			// The return address is built from this first URL's site and folder, giving the
			// RETURNURL asserted below.
			App.sessionData.put("firstUrl", new Uri("http://localhost:8080/std/Checkout.aspx"));
			IBizObj o = order(10m, 3);

			// For express checkout, success means a token and a redirect were handed out. No
			// payment is recorded until the payment is completed.
			IBizObj started = (IBizObj)run("updateSalesOrderPaymentTermInfo", o, option(PayPalExpress, o), true);
			string token = (string)started.get("externalPaymentInfo.token");
			Assert.True((bool)started.get("paymentSuccessful"));
			Assert.Equal("https://www.paypal.com/cgi-bin/webscr?cmd=_express-checkout&token=" + token, started.get("redirectUrl"));
			Assert.Contains("&RETURNURL=http://localhost:8080/std/AfterExternalCheckoutPaymentInfo.aspx&", m_services.LastPaymentRequest);
			Assert.Equal(0, ((IBizObjList)run("getSalesOrderPayments", o.get("id"))).numElements);

			eComPayment.IPaymentProcessor proc = new PayPal.PayPalExpressCheckoutPaymentProcessor(App);
			IBizObj declined = proc.completeExternalPayment(o, started);
			Assert.Equal("10417", declined.get("error.code"));
			Assert.Equal("P" + token.Substring(3), declined.get("paymentResults.details.payerId"));

			m_services.Pay = true;
			IBizObj paid = proc.completeExternalPayment(o, started);
			Assert.Equal("Completed", paid.get("paymentResults.details.paymentStatus"));
			// Three items at 10 make 30.00.
			Assert.Contains("AMT=30.00", m_services.LastPaymentRequest);
		}

		[Fact]
		public void TheIntuitConnectionIsKeptOnlyForTheConfiguredApp()
		{
			setUpProcessor(Intuit, "appId", "app-1");
			// "other-app" is not the configured appId "app-1", so the ticket is dropped and the
			// stored one stays empty.
			run("updateIntuitPaymentProcessorConfiguration", "ticket-2", "data-2", "other-app");
			Assert.Equal("", ((IBizObj)run("getPaymentProcessorDetails", Intuit)).get("companyConfiguration.connectionTicket"));

			// With the matching app id, the ticket and data are stored and the processor stays in
			// use.
			run("updateIntuitPaymentProcessorConfiguration", "ticket-1", "data-1", "app-1");
			IBizObj proc = (IBizObj)run("getPaymentProcessorDetails", Intuit);
			Assert.Equal("ticket-1", proc.get("companyConfiguration.connectionTicket"));
			Assert.Equal("data-1", proc.get("companyConfiguration.appData"));
			Assert.True((bool)proc.get("inUse"));
		}
			/// <summary>A rate table option of the main company (no warehouse) with one facet.</summary>
		static IBizObj rateTable(int rateType, decimal distance, decimal percent, decimal addOn)
		{
			IBizObj opt = App.bizObjMgr.create("eComRateTableDeliveryOption");
			opt.put("id", new BGuid.Guid());
			opt.put("companyId", Main);
			opt.put("name", fresh("Courier "));
			opt.put("rateType", rateType);
			run("updateRateTableDeliveryOption", opt);
			IBizObj facet = App.bizObjMgr.create("eComRateTableOptionFacet");
			facet.put("id", new BGuid.Guid());
			facet.put("optionId", opt.get("id"));
			facet.put("country.regionCode", "US");
			facet.put("distance.amount", distance);
			facet.put("distance.unit", "mi");
			facet.put("percentCost", percent);
			facet.put("baseAddOn", addOn);
			run("updateRateTableOptionFacet", facet);
			return opt;
		}

		/// <summary>A company box of side x side x side inches holding up to 20 lb, offered by the provider at baseCost.</summary>
		static IBizObj box(object providerId, decimal side, decimal baseCost)
		{
			IBizObj b = App.bizObjMgr.create("ShippingBox");
			b.put("companyId", Main);
			b.put("name", fresh("Box "));
			b.put("unitOfDimension", "in");
			foreach (string d in new string[] { "width", "length", "depth" })
				b.put("dimensions." + d + ".amount", side);
			b.put("maxWeight.amount", 20m);
			b.put("maxWeight.unit", "lb");
			run("updateShippingBox", b);
			IBizObj o = App.bizObjMgr.create("ShippingProviderBoxOption");
			o.put("providerId", providerId);
			o.put("boxId", b.get("id"));
			o.put("priority", 1);
			o.put("baseCost", baseCost);
			o.put("maxWeight.amount", 20m);
			o.put("maxWeight.unit", "lb");
			o.put("useBox", true);
			run("updateProviderShippingBoxOption", o);
			return b;
		}

		[Fact]
		public void LooseProductsArePackedIntoTheRateTablesBoxesAndPriced()
		{
			// Rate type 0 with no distance, 10 percent and an add-on of 2.
			IBizObj opt = rateTable(0, 0m, 10m, 2m);
			IBizObj big = box(opt.get("id"), 12m, 5m);
			// Each 12 inch side counts as 1200, so the volume is 1200 * 1200 * 1200.
			Assert.Equal(1200L * 1200 * 1200, ((IBizObjList)run("getShippingBoxes")).search("id", big.get("id")).get("boxVolume"));
			IBizObj offered = ((IBizObjList)run("getProvidersShippingBoxOption", big.get("id"))).search("providerId", opt.get("id"));
			Assert.True((bool)offered.get("useBox"));
			Assert.Equal(1, ((IBizObjList)run("getProviderShippingBoxes", opt.get("id"), false)).numElements);

			IBizObj cube = product(fresh("Cube "), 1, 4m, 2m);
			IBizObj o = order(10m, 3, cube);
			IBizObj methods = (IBizObj)run("getRateTableShippingMethods", App.bizObjMgr.create("eComDeliveryProvider"), o);
			IBizObj method = ((IBizObjList)methods.get("options")).search("deliveryMethodName", opt.get("name"));
			// The box's base cost of 5, plus 10 percent of it (0.5), plus the add-on of 2, gives
			// 7.5.
			Assert.Equal(5m + 0.5m + 2m, method.get("shippingTotal"));
			IBizObjList boxes = (IBizObjList)method.get("shippingBoxes");
			Assert.Equal(1, boxes.numElements);
			// The packed box's weight is the three 2 lb cubes: 6 lb.
			Assert.Equal(6m, boxes[0].get("maxWeight.amount"));
			// All three 4 inch cubes fit in the one 12 inch box.
			Assert.Equal(3, ((IBizObjList)boxes[0].get("products")).numElements);

			// Choosing the method stores its boxes as the order's suggested boxes.
			run("updateSalesOrderDeliveryOption", o, method);
			IBizObjList suggested = (IBizObjList)run("getSuggestedShippingBoxes", o.get("id"));
			Assert.Equal(big.get("name"), suggested[0].get("name"));
			Assert.Equal(1, suggested[0].get("boxNumber"));
			IBizObjList packed = (IBizObjList)run("getSuggestedShippingBoxItems", suggested[0].get("id"));
			Assert.Equal(cube.get("partId"), packed[0].get("partId"));

			// Deleting the box also removes the provider's option for it.
			run("deleteShippingBox", big.get("id"));
			Assert.Null(((IBizObjList)run("getShippingBoxes")).search("id", big.get("id")));
			Assert.Equal(0, ((IBizObjList)run("getProviderShippingBoxes", opt.get("id"), false)).numElements);
		}
			/// <summary>The order ships from a warehouse in Springfield at the given point.</summary>
		static void shipFrom(IBizObj o, string latitude, string longitude)
		{
			o.put("sourceWarehouse.defaultAddress.street1", "9 Depot Rd");
			o.put("sourceWarehouse.defaultAddress.city", "Springfield");
			o.put("sourceWarehouse.defaultAddress.stateProvince", "IL");
			o.put("sourceWarehouse.defaultAddress.zipCode", "62702");
			o.put("sourceWarehouse.defaultAddress.country.regionCode", "US");
			o.put("sourceWarehouse.defaultAddress.latitude", latitude);
			o.put("sourceWarehouse.defaultAddress.longitude", longitude);
		}

		/// <summary>The main company's FedEx account, kept in its cached settings.</summary>
		static IBizObj fedexAccount()
		{
			IBizObj company = (IBizObj)run("getCachedCompanyInfo", Main);
			foreach (string f in new string[] { "accountKey", "password", "accountNum", "meterNum" })
				company.put("settings.fedex." + f, "fx-" + f);
			company.put("settings.fedex.useSandbox", false);
			return company;
		}

		/// <summary>A saved handling fee for the Standard Overnight option of the provider, or a general one.</summary>
		static IBizObj fee(object providerId, decimal baseFee)
		{
			IBizObj f = App.bizObjMgr.create("eComSalesOrderHandlingFee");
			f.put("id", new BGuid.Guid());
			f.put("companyId", Main);
			f.put("provider.id", providerId);
			f.put("deliveryMethodName", "Standard Overnight");
			f.put("baseFee", baseFee);
			run("updateOrderHandlingFee", f);
			return f;
		}

		[Fact]
		public void AnOrderOfTwoLooseProductsGetsAFedexBoxAndRates()
		{
			fedexAccount();
			// This is the same provider id as the FedEx handling fee below.
			box(new BGuid.Guid("ec000000-0000-4000-8000-000000000202"), 12m, 5m);
			// Cleared so the items go into a new current order, not one left by another test.
			run("clearCurrentSalesOrderId");
			foreach (IBizObj p in new IBizObj[] { product(fresh("Cube "), 1, 4m, 2m), product(fresh("Brick "), 1, 5m, 3m) })
			{
				IBizObj item = App.bizObjMgr.create("eComSalesOrderItem");
				item.put("orderId", run("getCurrentSalesOrderId"));
				item.put("product", p);
				item.put("quantity", 1);
				run("updateSalesOrderItem", item);
			}
			IBizObj general = fee(null, 2.5m), fedex = fee(new BGuid.Guid("ec000000-0000-4000-8000-000000000202"), 4m);
			IBizObj o = (IBizObj)run("getSalesOrderDetails", run("getCurrentSalesOrderId"));
			o.put("orderContact.defaultAddress.city", "Springfield");
			o.put("orderContact.defaultAddress.zipCode", "62701");
			o.put("orderContact.defaultAddress.country.regionCode", "US");
			shipFrom(o, "39.78", "-89.65");

			IBizObjList boxes = (IBizObjList)run("calculateBoxesForFedexShipping", o);
			Assert.Equal(1, boxes.numElements);
			// One box carries both products: 2 lb + 3 lb = 5 lb.
			Assert.Equal(5m, boxes[0].get("maxWeight.amount"));
			IBizObj overnight = ((IBizObjList)((IBizObj)run("getSalesOrderDeliveryOptions", o, true)).get("options")).search("deliveryMethodName", "Standard Overnight");
			Assert.Equal("FedEx", overnight.get("provider.name"));
			Assert.Equal(2, ((IBizObjList)((IBizObjList)overnight.get("shippingBoxes"))[0].get("products")).numElements);
			// The FedEx option carries its own provider's fee (4). The fee with no provider (2.5)
			// goes on the order as its general fee.
			Assert.Equal(4m, overnight.get("handlingTotal"));
			Assert.Equal(2.5m, o.get("generalHandlingFee"));
			run("deleteOrderHandlingFee", general.get("id"));
			run("deleteOrderHandlingFee", fedex.get("id"));
			Assert.Equal("eCom.Gui.AspNet.DeliveryMethodOptionsDisplay", run("getDeliveryOptionsDisplayName", o, Privileges.Delete, "", ""));
		}

		[Fact]
		public void DeliveryOptionsGatherTheMethodsOfEveryProvider()
		{
			IBizObj company = fedexAccount();
			// With ship option 2, each of the two units gets its own 10 inch box.
			IBizObj o = order(10m, 2, product(fresh("Crate "), 2, 10m, 3m));
			shipFrom(o, "39.78", "-89.65");

			IBizObj delivery = (IBizObj)run("getSalesOrderDeliveryOptions", o, true);
			IBizObjList options = (IBizObjList)delivery.get("options");
			Assert.True((bool)delivery.get("enable"));
			Assert.Equal(0, ((IBizObjList)delivery.get("errors")).numElements);
			Assert.Equal("Store pickup", options.search("deliveryMethodName", "In Store Pickup").get("provider.name"));
			// Two 10 inch boxes of 3 lb are charged on 8 lb each (1000 / 139 rounded up).
			Assert.Equal(2 * (8.00m + 1.10m * 8), options.search("deliveryMethodName", "Ground").get("shippingTotal"));
			Assert.Equal(2 * (15.00m + 2.50m * 8), options.search("deliveryMethodName", "2 Day").get("shippingTotal"));
			Assert.Equal("FedEx", options.search("deliveryMethodName", "Standard Overnight").get("provider.name"));

			company.put("settings.fedex.accountKey", "");
			IBizObj refused = (IBizObj)run("getFedexShippingMethods", options.search("deliveryMethodName", "Ground").get("provider"), o);
			Assert.Equal(0, ((IBizObjList)refused.get("options")).numElements);
			Assert.Equal("Authentication Failed", ((IBizObjList)refused.get("errors"))[0].get("errorInfo.longMessage"));
		}

		[Fact]
		public void RadiusRatesGeocodeTheDeliveryAddress()
		{
			// Rate type 1 with a 50 mile radius, no percent and an add-on of 1.
			IBizObj opt = rateTable(1, 50m, 0m, 1m);
			box(opt.get("id"), 12m, 4m);
			m_services.AddPlace("62701", 39.80, -89.64);
			IBizObj o = order(10m, 1, product(fresh("Cube "), 1, 4m, 2m));
			shipFrom(o, "39.78", "-89.65");

			IBizObj method = ((IBizObjList)((IBizObj)run("getRateTableShippingMethods", App.bizObjMgr.create("eComDeliveryProvider"), o)).get("options")).search("deliveryMethodName", opt.get("name"));
			// The box's base cost of 4 plus the add-on of 1.
			Assert.Equal(5m, method.get("shippingTotal"));
			// The geocoded position is written back onto the order's delivery address.
			Assert.Equal("39.8", o.get("orderContact.defaultAddress.latitude"));

			IBizObj far = order(10m, 1, product(fresh("Cube "), 1, 4m, 2m));
			// This warehouse is hundreds of miles from the customer, outside the 50 mile radius,
			// so the option is not offered.
			shipFrom(far, "40.71", "-74.00");
			Assert.Null(((IBizObjList)((IBizObj)run("getRateTableShippingMethods", App.bizObjMgr.create("eComDeliveryProvider"), far)).get("options")).search("deliveryMethodName", opt.get("name")));
		}
	}
}
