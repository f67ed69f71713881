using System;
using System.Linq;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Xunit;
using eCom;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The e-commerce module (products, discounts, taxes, shopping carts, checkout) through its rules.</summary>
	[Collection("database")]
	public class CommerceTests : AdminRuleTests
	{
		/// <summary>Rules run as the admin of the seeded company, with no current order.</summary>
		public CommerceTests()
			: base("ReparentArticles", "ManageArticles", "ManageProducts")
		{
			// addItem puts items on the current order, so clearing the current order here gives
			// each test a new cart.
			run("clearCurrentSalesOrderId");
		}

		/// <summary>A saved product of the eComProd tree.</summary>
		static IBizObj product(string title, decimal price)
		{
			IBizObj p = App.bizObjMgr.create("eComProduct");
			p.put("id", new BGuid.Guid());
			p.put("title", title);
			p.put("partId", fresh("P"));
			p.put("sellPrice", price);
			run("updateProduct", p);
			return p;
		}

		static IBizObj detail(object id)
		{
			return (IBizObj)run("getProductDetail", id, null, false, DetailLevel.fullDetails, false, false);
		}

		/// <summary>Adds quantity of the product to the current order (a new cart when there is none).</summary>
		internal static IBizObj addItem(IBizObj p, int quantity)
		{
			IBizObj item = App.bizObjMgr.create("eComSalesOrderItem");
			item.put("orderId", run("getCurrentSalesOrderId"));
			item.put("product", p);
			item.put("quantity", quantity);
			return (IBizObj)run("updateSalesOrderItem", item);
		}

		static IBizObj order(object id)
		{
			return (IBizObj)run("getSalesOrderDetails", id);
		}

		[Fact]
		public void AProductIsAddedReadUpdatedAndDeleted()
		{
			string title = fresh("Widget ");
			IBizObj p = product(title, 12.5m);

			IBizObj back = detail(p.get("id"));
			Assert.Equal(title, back.get("title"));
			Assert.Equal(12.5m, back.get("sellPrice"));
			Assert.Equal(p.get("partId"), back.get("partId"));

			back.put("sellPrice", 15m);
			run("updateProduct", back);
			Assert.Equal(15m, detail(p.get("id")).get("sellPrice"));

			Assert.Equal(p.get("id"), ((IBizObj)run("getProductDetailsFromPartId", p.get("partId"))).get("id"));

			run("deleteProduct", p.get("id"));
			// The first delete only moves the product into a tree whose name starts with
			// "Deleted". The second delete removes it, after which the lookup by part id returns
			// no results.
			Assert.StartsWith("Deleted", (string)detail(p.get("id")).get("treeName"));
			run("deleteProduct", p.get("id"));
			Assert.Null(App.ruleMgr.execute("getProductDetailsFromPartId", p.get("partId")).CallResults);
		}

		[Fact]
		public void ProductsAreListedUnderTheirParentAPageAtATime()
		{
			IBizObj dept = product(fresh("Dept "), 0m);
			foreach (decimal price in new decimal[] { 3m, 4m, 5m })
			{
				IBizObj p = App.bizObjMgr.create("eComProduct");
				p.put("id", new BGuid.Guid());
				p.put("title", fresh("Item "));
				p.put("partId", fresh("P"));
				p.put("sellPrice", price);
				p.put("parentId", dept.get("id"));
				run("updateProduct", p);
			}
			FlexiMap info = new FlexiMap();
			info.put("parentId", dept.get("id"));
			info.put("listDetailLevel", DetailLevel.basicDetails);
			info.put("pageSize", 2);
			IBizObjList list = (IBizObjList)run("getProducts", info, null);
			// numElements counts all 3 children even though pageSize is 2.
			Assert.Equal(3, list.numElements);
			// The prices are sorted before comparing, so the order of the listed products does not
			// matter.
			Assert.Equal(new decimal[] { 3m, 4m, 5m }, new[] { list[0], list[1], list[2] }.Select(p => (decimal)p.get("sellPrice")).OrderBy(d => d));
		}

		[Fact]
		public void ItemsAreAddedToANewCartChangedAndDeleted()
		{
			IBizObj a = product(fresh("Cart A "), 4m), b = product(fresh("Cart B "), 2.5m);
			IBizObj itemA = addItem(a, 3);
			BGuid.Guid orderId = (BGuid.Guid)run("getCurrentSalesOrderId");
			Assert.Equal(orderId, itemA.get("orderId"));
			IBizObj itemB = addItem(b, 2);
			IBizObj itemDetail = App.bizObjMgr.create("eComSalesOrderItemDetail");
			itemDetail.put("orderItemId", itemB.get("id"));
			itemDetail.put("itemIndex", 1);
			itemDetail.put("userFormData.signup.productKey", "um-Members-nb");
			run("updateSalesOrderItemDetail", itemDetail);
			Assert.Equal("um-Members-nb", ((IBizObj)run("getSalesOrderItemDetail", itemB.get("id"), 1)).get("userFormData.signup.productKey"));

			IBizObj o = order(orderId);
			Assert.Equal(2, ((IBizObjList)o.get("items")).numElements);
			// 3 units at 4 make 12. Adding 2 units at 2.5 gives a subtotal of 17.
			Assert.Equal(12m, ((IBizObjList)o.get("items"))[0].get("total"));
			Assert.Equal(17m, o.get("subTotal"));
			Assert.Equal("ecom_sysStatus_Open", o.get("status.uniqueTitle"));

			itemA = ((IBizObjList)o.get("items"))[0];
			itemA.put("quantity", 1);
			run("updateSalesOrderItem", itemA);
			run("deleteSalesOrderItem", itemB.get("id"));
			o = order(orderId);
			Assert.Equal(1, ((IBizObjList)o.get("items")).numElements);
			// After item A drops to quantity 1 and item B is deleted, the subtotal is 1 * 4 = 4.
			Assert.Equal(4m, o.get("subTotal"));
		}

		[Fact]
		public void AQuantityDiscountLowersTheItemPriceFromItsQuantityOn()
		{
			IBizObj p = product(fresh("Bulk "), 10m);
			IBizObj discount = App.bizObjMgr.create("ProductQuantityDiscount");
			discount.put("id", new BGuid.Guid());
			discount.put("name", fresh("Three or more "));
			discount.put("quantity", 3);
			discount.put("baseDiscount", 1m);
			discount.put("percentCost", 10m);
			run("updateQuantityDiscount", discount);
			IBizObjList add = App.bizObjMgr.createList("ProductQuantityDiscount");
			add.Add(discount);
			// The arguments are the product, the discounts to remove and the discounts to add.
			// Here nothing is removed.
			run("setProductQuantityDiscounts", p.get("id"), null, add);
			Assert.Equal(discount.get("id"), ((IBizObjList)run("getProductQuantityDiscounts", p.get("id")))[0].get("id"));

			addItem(p, 2);
			IBizObj item = ((IBizObjList)order(run("getCurrentSalesOrderId")).get("items"))[0];
			Assert.Equal(10m, item.get("price"));
			item.put("quantity", 3);
			run("updateSalesOrderItem", item);
			item = ((IBizObjList)order(run("getCurrentSalesOrderId")).get("items"))[0];
			// Quantity 3 reaches the discount's threshold, so with price 10, baseDiscount 1 and
			// percentCost 10 the unit price becomes (10 - 1) * 0.9 = 8.1. That is a saving of 1.90
			// per unit and a total of 3 * 8.1 = 24.3.
			Assert.Equal(8.1m, item.get("price"));
			Assert.Equal(24.3m, item.get("total"));
			Assert.Contains(discount.get("name") + " applied for savings of 1.90", (string)item.get("description"));

			item.put("quantity", 2);
			run("updateSalesOrderItem", item);
			item = ((IBizObjList)order(run("getCurrentSalesOrderId")).get("items"))[0];
			// Dropping back to 2, below the threshold of 3, restores the full price of 10 and
			// removes the savings note from the description.
			Assert.Equal(10m, item.get("price"));
			Assert.DoesNotContain("applied for savings", (string)item.get("description"));
		}

		[Fact]
		public void ACodedDiscountAppliesOnceTheOrderNamesItsCode()
		{
			IBizObj p = product(fresh("Coded "), 20m);
			IBizObj code = App.bizObjMgr.create("eComDiscountCode");
			code.put("id", new BGuid.Guid());
			code.put("name", fresh("Five off "));
			code.put("code", fresh("SAVE"));
			code.put("baseDiscount", 5m);
			run("updateCodedDiscount", code);
			run("addCodedDiscountToProduct", p.get("id"), code.get("id"));
			Assert.Equal(code.get("code"), ((IBizObj)run("getCodedDiscountByName", code.get("name"))).get("code"));
			Assert.Equal(1, ((IBizObjList)run("getProductCodedDiscounts", p.get("id"))).numElements);

			addItem(p, 2);
			IBizObj o = order(run("getCurrentSalesOrderId"));
			Assert.Equal(40m, o.get("subTotal"));
			o.put("discountCode", code.get("code"));
			run("updateSalesOrder", o);
			o = order(o.get("id"));
			Assert.Equal(code.get("code"), o.get("discountCode"));
			// The coded discount of 5 takes the unit price from 20 to 15, so the subtotal for 2
			// units drops from 40 to 30.
			Assert.Equal(15m, ((IBizObjList)o.get("items"))[0].get("price"));
			Assert.Equal(30m, o.get("subTotal"));
		}

		[Fact]
		public void AProductCarriesTheTaxesSetForIt()
		{
			IBizObj p = product(fresh("Taxed "), 1m);
			IBizObj tax = App.bizObjMgr.create("ProductTax");
			tax.put("id", new BGuid.Guid());
			tax.put("name", fresh("State sales tax "));
			tax.put("percentCost", 8.25m);
			run("updateTaxDefinition", tax);
			IBizObjList add = App.bizObjMgr.createList("ProductTax");
			// The list added is the stored definition found in getTaxDefinitions, not the local
			// object.
			add.Add(((IBizObjList)run("getTaxDefinitions", (object)null)).search("id", tax.get("id")));
			run("setProductTaxes", p.get("id"), null, add);

			IBizObjList taxes = (IBizObjList)run("getProductTaxes", p.get("id"));
			Assert.Equal(1, taxes.numElements);
			Assert.Equal(tax.get("name"), taxes[0].get("name"));
			Assert.Equal(8.25m, taxes[0].get("percentCost"));
			// The same list is now passed as the removal list, which leaves the product with no
			// taxes.
			run("setProductTaxes", p.get("id"), add, null);
			Assert.Equal(0, ((IBizObjList)run("getProductTaxes", p.get("id"))).numElements);

			// The company backup writes the company's tax definitions.
			IBizObj backup = App.bizObjMgr.create("CompanyBackup");
			backup.put("backupTaxesDiscounts", true);
			string id = (string)((IBizObj)run("createCompanyBackup", backup)).get("id");
			string shortName = (string)((IBizObj)run("getCompany", Main)).get("shortName");
			// The backup is a zip found under the media store at backups/shortName/id, with the
			// tax definitions stored at data/shortName/TaxDefinitions.xml inside it.
			using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(System.IO.Path.Combine(TestSite.MediaStore, "backups", shortName, id)))
			using (System.IO.StreamReader taxFile = new System.IO.StreamReader(zip.GetInputStream(zip.GetEntry("data/" + shortName + "/TaxDefinitions.xml"))))
				Assert.Contains((string)tax.get("name"), taxFile.ReadToEnd());
			run("deleteCompanyBackup", id);
		}

		[Fact]
		public void ADepartmentIsSavedAndOfferedAsAParent()
		{
			IBizObj dept = App.bizObjMgr.create("eComProduct");
			dept.put("id", new BGuid.Guid());
			dept.put("title", fresh("Dept "));
			dept.put("partId", fresh("D"));
			dept.put("suggestedDisplayType", "-Department");
			run("updateProduct", dept);

			IBizObjList parents = (IBizObjList)run("getProductsForChildParentChoice");
			// The first parent choice is always the "[Top level]" entry, ahead of any department.
			Assert.Equal("[Top level]", parents[0].get("title"));
			Assert.Equal(dept.get("title"), parents.search("id", dept.get("id")).get("title"));
		}

		[Fact]
		public void GeneralHandlingFeesAreAddedToANewOrder()
		{
			IBizObj fee = App.bizObjMgr.create("eComSalesOrderHandlingFee");
			fee.put("id", new BGuid.Guid());
			fee.put("companyId", Main);
			fee.put("deliveryMethodName", fresh("Packing "));
			fee.put("baseFee", 2.5m);
			run("updateOrderHandlingFee", fee);
			decimal general = 0m;
			foreach (IBizObj f in (IBizObjList)run("getOrderHandlingFees"))
				if (f.get("provider.id") == null)
					general += (decimal)f.get("baseFee");
			Assert.True(general >= 2.5m);

			IBizObj cart = (IBizObj)run("createNewUserShoppingCart", (object)null);
			Assert.Equal(cart.get("id"), run("getCurrentSalesOrderId"));
			// A new cart starts with the sum of the general fees as both its general fee and its
			// total shipping and handling.
			Assert.Equal(general, cart.get("generalHandlingFee"));
			Assert.Equal(general, cart.get("totalShippingHandlingFees"));
			Assert.Equal(general, order(cart.get("id")).get("generalHandlingFee"));

			run("deleteOrderHandlingFee", fee.get("id"));
			Assert.Null(((IBizObjList)run("getOrderHandlingFees")).search("id", fee.get("id")));
		}

		[Fact]
		public void ANewSalesOrderIsTheOrderOfThatIdOrAFreshOne()
		{
			IBizObj item = addItem(product(fresh("Old "), 3m), 1);
			run("setSalesOrderCustomer", item.get("orderId"));
			run("userCanceledSalesOrder", item.get("orderId"));
			IBizObjList orders = (IBizObjList)run("getNewSalesOrder", item.get("orderId"));
			// An existing id returns that order among the results.
			Assert.Equal(order(item.get("orderId")).get("seqNumber"), orders.search("id", item.get("orderId")).get("seqNumber"));
			// An unknown id returns one fresh order whose sequence number starts with "RS".
			orders = (IBizObjList)run("getNewSalesOrder", new BGuid.Guid());
			Assert.Equal(1, orders.numElements);
			Assert.StartsWith("RS", (string)orders[0].get("seqNumber"));
		}

		[Fact]
		public void DeliveryMethodsAreTheCompanysDeliveryProviders()
		{
			IBizObjList methods = (IBizObjList)run("getDeliveryMethods");
			Assert.NotNull(methods.search("name", "Store pickup"));
			BGuid.Guid id = new BGuid.Guid();
			run("updateDeliveryMethod", id);
			// For an id with no saved method the rule still returns an object, one marked isNew.
			Assert.False(((IBizObj)run("getDeliveryMethod", id)).isNew);
			run("deleteDeliveryMethod", id);
			Assert.True(((IBizObj)run("getDeliveryMethod", id)).isNew);

			// The option chosen for an order comes back with the order.
			IBizObj o = order(addItem(product(fresh("Lamp "), 4m), 1).get("orderId"));
			IBizObj option = App.bizObjMgr.create("eComDeliveryInfo");
			option.put("id", new BGuid.Guid());
			option.put("provider", methods.search("name", "Store pickup"));
			option.put("deliveryMethodName", "Counter");
			run("updateSalesOrderDeliveryOption", o, option);
			Assert.Equal("Counter", order(o.get("id")).get("delivery.deliveryMethodName"));
		}

		[Fact]
		public void TheOrderGetsItsCustomerAndContact()
		{
			addItem(product(fresh("Gift "), 3m), 1);
			BGuid.Guid orderId = (BGuid.Guid)run("getCurrentSalesOrderId");
			run("setSalesOrderCustomer", orderId);
			IBizObj contact = App.bizObjMgr.create("Contact");
			contact.put("companyId", Main);
			contact.put("firstName", "Ann");
			contact.put("lastName", fresh("Buyer"));
			run("updateSalesOrderContactInfo", contact, orderId, "orderContact");

			IBizObj o = order(orderId);
			Assert.Equal(Admin, o.get("customer.id"));
			Assert.Equal(contact.get("id"), o.get("orderContact.id"));
			Assert.Equal("Ann " + contact.get("lastName"), o.get("orderContact.fullName"));
		}

		[Fact]
		public void ACancelledOrderIsDeleted()
		{
			addItem(product(fresh("Gone "), 3m), 1);
			BGuid.Guid orderId = (BGuid.Guid)run("getCurrentSalesOrderId");
			run("userCanceledSalesOrder", orderId);
			Assert.Equal("ecom_sysStatus_Cancelled", order(orderId).get("status.uniqueTitle"));
			run("deleteSalesOrder", orderId);
			// Reading a deleted order reports an exception instead of returning results.
			Assert.NotNull(App.ruleMgr.execute("getSalesOrderDetails", orderId).ExceptionInfo);
		}

		[Fact]
		public void CheckingOutMarksTheOrderAndTakesTheQuantityOffTheProduct()
		{
			IBizObj p = product(fresh("Limited "), 6m);
			IBizObj back = detail(p.get("id"));
			back.put("quantityAvailable", 5);
			run("updateProduct", back);
			addItem(detail(p.get("id")), 2);
			BGuid.Guid orderId = (BGuid.Guid)run("getCurrentSalesOrderId");
			addItem(detail(p.get("id")), 6);
			Assert.Equal(1, ((IBizObjList)order(orderId).get("items")).numElements);
			run("setSalesOrderCustomer", orderId);
			// Before checkout the user has no edit level on the order. After checkout the level is
			// full.
			Assert.Equal(SalesOrderEditLevel.none, run("getCurrentUserSalesOrderEditLevel", orderId));

			run("checkOutOrder", order(orderId), new Uri("http://localhost/"));
			Assert.Equal("ecom_sysStatus_CheckedOut", order(orderId).get("status.uniqueTitle"));
			// Only 5 were available and checkout leaves 3, so the order held 2. The later add of 6
			// kept the single item line and did not raise its ordered quantity.
			Assert.Equal(3, detail(p.get("id")).get("quantityAvailable"));
			Assert.Equal(SalesOrderEditLevel.full, run("getCurrentUserSalesOrderEditLevel", orderId));
			Assert.NotNull(((IBizObjList)run("getUserSalesOrders", (object)null)).search("id", orderId));

			IBizObj stock = App.bizObjMgr.create("eComWarehouseItem");
			stock.put("id", new BGuid.Guid());
			stock.put("product", p);
			stock.put("quantity", 10);
			run("updateWarehouseItem", stock);
			// Clearing isNew makes the next call update the same warehouse row to 9 instead of
			// saving another one.
			stock.isNew = false;
			stock.put("quantity", 9);
			run("updateWarehouseItem", stock);
			run("processCheckedOutOrder", orderId);
			// Processing the checked-out order takes the ordered 2 from the warehouse quantity, so
			// 9 - 2 = 7, and it records exactly one delivery.
			Assert.Equal(7, Convert.ToInt32(TestSite.Query("SELECT quantity FROM eComWarehouseItems WHERE id = @p", stock.get("id").ToString())));
			Assert.Equal(1, Convert.ToInt32(TestSite.Query("SELECT count(*) FROM eComOrderDeliveries WHERE orderId = @p", orderId.ToString())));
		}

		[Fact]
		public void TheCheckoutWizardHasTheCompanysStepsThenTheOrdersOwn()
		{
			IBizObj step = App.bizObjMgr.create("eComCheckoutWizardStep");
			step.put("id", new BGuid.Guid());
			step.put("companyId", Main);
			step.put("viewName", "std/Survey.aspx");
			run("addPreCheckOutWizard", step);
			IBizObj p = detail(product(fresh("Shipped "), 8m).get("id"));
			p.put("shippingBoxOption", 1);
			run("updateProduct", p);
			addItem(p, 1);
			// The step is added for the whole company, so the finally block removes it even when
			// an assertion fails.
			try
			{
				IBizObj wizard = (IBizObj)run("getCheckOutWizard");
				// The stored viewName "std/Survey.aspx" comes back with a leading "/".
				Assert.Equal("/std/Survey.aspx", ((IBizObjList)wizard.get("preCheckoutSteps"))[0].get("viewName"));

				IBizObjList steps = (IBizObjList)run("getCheckoutWizardSteps_MoreSteps", run("getCurrentSalesOrderId"));
				string[] views = new string[steps.numElements];
				for (int i = 0; i < views.Length; i++)
					views[i] = (string)steps[i].get("viewName");
				Assert.Equal(new[] { "/std/Survey.aspx", "/std/CheckoutReview.aspx", "/std/CheckoutContactInfo.aspx",
					"/std/CheckoutShippingOptions.aspx", "/std/CheckoutComplete.aspx" }, views);
				// Step indexes are 1-based here, so the fifth step has index 5.
				Assert.Equal(5, steps[4].get("index"));
			}
			finally
			{
				run("deletePreCheckOutWizard", step);
			}
		}

		[Fact]
		public void AProductWithItsOwnWizardAddsAStepPerItemOrdered()
		{
			IBizObj p = detail(product(fresh("Course "), 0m).get("id"));
			p.put("checkoutWizard", "/CheckOutWizards/Attendee.aspx");
			run("updateProduct", p);
			IBizObj item = addItem(p, 2);

			IBizObjList steps = (IBizObjList)run("getSalesOrderWizardProducts", run("getCurrentSalesOrderId"));
			// Ordering 2 of a product that has its own wizard yields 3 steps. The one at position
			// 2 belongs to the item's second unit and has indexInQuantity 1.
			Assert.Equal(3, steps.numElements);
			Assert.Equal("/CheckOutWizards/Attendee.aspx", steps[2].get("viewName"));
			Assert.Equal(item.get("id"), steps[2].get("salesOrderItemId"));
			Assert.Equal(1, steps[2].get("indexInQuantity"));
		}

		[Fact]
		public void ANewUserSignsUpThroughAMembershipProduct()
		{
			IBizObj signUp = App.bizObjMgr.create("SignUpInfo");
			signUp.put("productKey", "um-Members-nb");
			string name = fresh("member");
			signUp.put("rootUserInfo.userName", name);
			signUp.put("rootUserInfo.password", "pw");
			object result = run("processNewUserSignUp", signUp, new Uri("http://localhost/"), false);
			// The result's EComSignUpResultInfo property is read by reflection and compared by its
			// string form.
			Assert.Equal("Success", result.GetType().GetProperty("EComSignUpResultInfo").GetValue(result).ToString());
			IBizObj stored = (IBizObj)run("getUser", signUp.get("rootUserInfo.id"));
			Assert.Equal(name, stored.get("userName"));
			Assert.Equal(false, stored.get("limits.canEnableBlog"));
		}
	}
}
