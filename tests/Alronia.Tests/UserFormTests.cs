using System;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>Product user forms with the responses of order items, and Amazon product info of a product tree.</summary>
	[Collection("database")]
	public class UserFormTests : AdminRuleTests, IClassFixture<CommerceServices>
	{
		readonly CommerceStandIn.CommerceStandIn m_services;

		public UserFormTests(CommerceServices services)
			: base("ReparentArticles", "ManageArticles", "ManageProducts", "ManageSalesOrders")
		{
			m_services = services.Services;
			// Each test starts a new current order, so addItem does not add to another test's
			// order.
			run("clearCurrentSalesOrderId");
		}

		static IBizObj product(string title, decimal price, object parentId = null)
		{
			IBizObj p = App.bizObjMgr.create("eComProduct");
			p.put("id", new BGuid.Guid());
			p.put("title", title);
			p.put("partId", fresh("P"));
			p.put("sellPrice", price);
			if (parentId != null)
				p.put("parentId", parentId);
			run("updateProduct", p);
			return p;
		}

		/// <summary>A new form, saved for the product under a typed title.</summary>
		static IBizObj form(IBizObj product, string title, bool perQuantity)
		{
			IBizObj f = App.bizObjMgr.create("ProductUserForm");
			f.put("id", new BGuid.Guid());
			f.put("productId", product.get("id"));
			f.put("treeName", "ProdUserForms");
			f.put("selectedTitle", title);
			f.put("body", "<p>Engraving</p>");
			f.put("mustHaveFormPerQuantity", perQuantity);
			f.put("isOptional", true);
			f.put("addOnPrice", 2.5m);
			run("updateProductUserForm", f);
			return f;
		}

		[Fact]
		public void AProductsFormIsSavedAndTheOrderItemGetsAResponsePerUnit()
		{
			IBizObj p = product(fresh("Ring "), 20m);
			string title = fresh("Engraving ");
			IBizObj f = form(p, title, true);

			IBizObj back = (IBizObj)run("getProductUserForm", null, p.get("id"));
			Assert.Equal(f.get("id"), back.get("id"));
			Assert.Equal(title, back.get("title"));
			Assert.Equal(true, back.get("mustHaveFormPerQuantity"));
			Assert.Equal(2.5m, ((IBizObj)run("getProductUserForm", f.get("id"), null)).get("addOnPrice"));
			IBizObjList forms = (IBizObjList)run("getProductUserForms");
			// The list always opens with an entry whose id is empty; the saved forms follow it.
			Assert.Equal(BGuid.Guid.Empty, forms[0].get("id"));
			Assert.NotNull(forms.search("title", title));

			IBizObj item = CommerceTests.addItem(p, 2);
			IBizObj so = (IBizObj)run("getSalesOrderDetails", item.get("orderId"));
			IBizObjList responses = (IBizObjList)run("getOrderItemOptionFormResponses", so, item);
			// The form is required per unit, so two units get two responses.
			Assert.Equal(2, responses.numElements);
			Assert.Equal(title, responses[0].get("article.title"));
		}

		[Fact]
		public void RetitlingASharedFormCopiesItAndDeletingOnlyDetachesIt()
		{
			IBizObj a = product(fresh("Cap "), 5m), b = product(fresh("Hat "), 6m);
			string title = fresh("Size ");
			IBizObj shared = form(a, title, false);
			// Both products now use one form.
			run("associateProductToExistingUserForm", shared.get("id"), b.get("id"));

			IBizObj forB = (IBizObj)run("getProductUserForm", null, b.get("id"));
			Assert.Equal(shared.get("id"), forB.get("id"));
			string retitled = fresh("Fit ");
			// Retitling the form on b alone gives b a copy under the new title, with a new id, and
			// leaves a's form as it was.
			forB.put("productId", b.get("id"));
			forB.put("selectedTitle", retitled);
			run("updateProductUserForm", forB);

			IBizObj copy = (IBizObj)run("getProductUserForm", null, b.get("id"));
			Assert.NotEqual(shared.get("id"), copy.get("id"));
			Assert.Equal(retitled, copy.get("title"));
			Assert.Equal(title, ((IBizObj)run("getProductUserForm", null, a.get("id"))).get("title"));

			// Deleting for b only detaches the form from b. The copy itself is still found by its
			// id.
			run("deleteProductUserForm", null, b.get("id"));
			Assert.Null(run("getProductUserForm", null, b.get("id")));
			Assert.Equal(retitled, ((IBizObj)run("getProductUserForm", copy.get("id"), null)).get("title"));
		}

		/// <summary>
		/// Re-reads the current order each time, so quantities reflect the latest saved change.
		/// </summary>
		static IBizObj item(object id)
		{
			IBizObj so = (IBizObj)run("getSalesOrderDetails", run("getCurrentSalesOrderId"));
			return ((IBizObjList)so.get("items")).search("id", id);
		}

		[Fact]
		public void ANewResponseAddsAUnitAndAResponseOfNoneTakesItOff()
		{
			IBizObj p = product(fresh("Mug "), 8m);
			form(p, fresh("Print "), true);
			IBizObj it = CommerceTests.addItem(p, 1);
			IBizObj so = (IBizObj)run("getSalesOrderDetails", it.get("orderId"));
			// A new response adds a unit to the item: its quantity goes from 1 to 2.
			IBizObj response = (IBizObj)run("createNewUserResponseForm", so, item(it.get("id")));
			Assert.Equal(2, item(it.get("id")).get("quantity"));
			Assert.Equal(2, ((IBizObjList)run("getOrderItemOptionFormResponses", so, item(it.get("id")))).numElements);

			// Setting a response's quantity to 0 takes its unit off the item.
			response.put("quantity", 0);
			run("updateOrderItemOptionFormResponse", response, so, item(it.get("id")));
			Assert.Equal(1, item(it.get("id")).get("quantity"));
			IBizObjList left = (IBizObjList)run("getOrderItemOptionFormResponses", so, item(it.get("id")));
			Assert.Equal(1, left.numElements);

			run("deleteOrderItemOptionFormResponse", left[0].get("id"), item(it.get("id")));
			// Deleting the last response leaves the item with no units.
			Assert.Equal(0, item(it.get("id")).get("quantity"));
		}

		[Fact]
		public void AmazonFillsInEveryProductUnderTheParent()
		{
			IBizObj maker = App.bizObjMgr.create("Contact");
			maker.put("companyId", Main);
			maker.put("companyName", fresh("Maker"));
			maker.put("fileAs", maker.get("companyName"));
			run("updateContact", maker, false);
			string mpn = fresh("MP-");
			Amazon.ECS.Model.ItemAttributes attrs = new Amazon.ECS.Model.ItemAttributes { MPN = mpn, PackageDimensions = new Amazon.ECS.Model.PackageDimensions {
				Weight = new Amazon.ECS.Model.DecimalWithUnits { Units = "pounds", Value = 4.5m },
				Width = new Amazon.ECS.Model.DecimalWithUnits { Units = "inches", Value = 3m },
				Length = new Amazon.ECS.Model.DecimalWithUnits { Units = "inches", Value = 5m },
				Height = new Amazon.ECS.Model.DecimalWithUnits { Units = "inches", Value = 2m } } };
			attrs.WithFeature("Waterproof");
			m_services.AddItem((string)maker.get("companyName"), new Amazon.ECS.Model.Item { ItemAttributes = attrs, EditorialReviews = new Amazon.ECS.Model.EditorialReviews() });
			IBizObj dept = product(fresh("Dept "), 0m);
			IBizObj p = product(fresh("Watch "), 9m, dept.get("id"));
			p.put("manufacturer.id", maker.get("id"));
			p.put("manufacturerPartId", mpn);
			p.isNew = false;
			run("updateProduct", p);	// a product's maker is stored by its update (AddProduct leaves it out)
			// Run on the parent, the rule fills in every product under it, here the watch.
			run("getAmazonInfoForProducts", dept.get("id"));
			IBizObj back = (IBizObj)run("getProductDetail", p.get("id"), null, false, DetailLevel.fullDetails, false, true);
			Assert.Contains("<li>Waterproof</li>", (string)back.get("body"));
			Assert.Equal(4.5m, back.get("weight.amount"));
			Assert.Equal(5m, back.get("dimensions.length.amount"));
		}
	}
}
