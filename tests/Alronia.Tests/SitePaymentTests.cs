using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Swaf.BizObj;
using Swaf.Container;
using Xunit;
using BGuid = Swaf.BGuid;

namespace Alronia.Tests
{
	/// <summary>The checkout after an external payment, over HTTP against the started site, whose
	/// payment gateways are the commerce stand-in tools/site.sh starts on SiteFixture.CommercePort.</summary>
	[Collection("site")]
	public class SitePaymentTests
	{
		const string Page = "/std/AfterExternalCheckoutPaymentInfo.aspx";
		const string NewGui = "c0000000-0000-4000-8000-000000000002", PayPalExpress = "3C1F6E52-8A47-4D0B-9E1D-2B6A55C0A102";
		readonly SiteFixture m_site;

		public SitePaymentTests(SiteFixture site) { m_site = site; }

		/// <summary>The site's commerce stand-in, told to pay by the test's own call; it declines again after.</summary>
		class Services : IDisposable
		{
			readonly string m_root;
			public Services(int port) { m_root = "http://127.0.0.1:" + port + "/standin/"; }
			public bool Pay { set { new WebClient().UploadString(m_root + "pay", value ? "true" : "false"); } }
			public string LastPaymentRequest { get { return new WebClient().DownloadString(m_root + "lastPayment"); } }
			public void Dispose() { Pay = false; }
		}

		static byte[] serialize(object o)
		{
			var bytes = new MemoryStream();
			new BinaryFormatter().Serialize(bytes, o);
			return bytes.ToArray();
		}

		/// <summary>An open order of the NewGui company's anonymous user with two items of 12.50, and a new
		/// session (its cookies) that has the order as its current order and PayPal Express as its payment.</summary>
		CookieContainer orderSession(out Guid orderId)
		{
			orderId = Guid.NewGuid();
			m_site.Sql("INSERT INTO eComSalesOrders (id, companyId, userId, statusId, seqNumber, createdDate) VALUES (@p0, @p1, 'a0000000-0000-4000-8000-000000000003', 'e0000000-0000-4000-8000-000000000101', @p2, @p3)",
				orderId, new Guid(NewGui), orderId.ToString("N").Substring(0, 8), DateTime.UtcNow);
			m_site.Sql("INSERT INTO eComSalesOrderItems (id, orderId, idx, quantity, price, description, calculatedProductPartId) VALUES (@p0, @p1, 0, 2, 12.50, N'Mug', 'MUG')", Guid.NewGuid(), orderId);

			string id = Guid.NewGuid().ToString("N").Substring(0, 24).ToUpper();
			var state = new FlexiMap();
			state["firstUrl"] = new Uri("http://" + m_site.NewGuiHost + "/std/CheckoutPaymentInfo.aspx");
			state["companyId"] = new BGuid.Guid(NewGui);
			state["CurrentOrderId"] = new BGuid.Guid(orderId.ToString());
			state["CurrentCheckoutPayment"] = new BGuid.Guid(PayPalExpress);
			m_site.Sql("INSERT INTO SessionState (sessionId, userName, lastUpdated, sessionState) VALUES (@p0, 'anon', @p1, @p2)", id + "newgui", DateTime.UtcNow, serialize(state));
			var cookies = new CookieContainer();
			cookies.Add(new Cookie("ASP.NET_SessionId", id, "/", "127.0.0.1"));
			return cookies;
		}

		/// <summary>The company takes PayPal Express (the stand-in's account) from its anonymous users.</summary>
		void takePayPal()
		{
			IBizObj config = TestSite.App.bizObjMgr.create("PayPalExpressCheckoutConfig");
			config.put("userName", "shop");
			config.put("password", "secret");
			config.put("signature", "sig");
			if (m_site.Sql("SELECT COUNT(*) FROM eComCompanyPaymentProcessors WHERE companyId = @p0 AND processorId = @p1", new Guid(NewGui), new Guid(PayPalExpress)).ToString() == "0")
			{
				m_site.Sql("INSERT INTO eComCompanyPaymentProcessors (companyId, processorId, inUse, usingSandbox, authorizedOption, companyConfiguration) VALUES (@p0, @p1, 1, 0, 0, @p2)", new Guid(NewGui), new Guid(PayPalExpress), serialize(config));
				m_site.Sql("INSERT INTO eComPaymentProcessorUserGroups (companyId, processorId, userGroupId) VALUES (@p0, @p1, 'b0000000-0000-4000-8000-000000000003')", new Guid(NewGui), new Guid(PayPalExpress));
			}
		}

		/// <summary>Choosing PayPal on the payment step (the page's payment process, in checkout view) sends the
		/// buyer to PayPal with a token of the gateway; a buyer who cancelled there comes back a step.</summary>
		string payAtPayPal(CookieContainer cookies)
		{
			SiteFixture.Answer a = m_site.Get(Page + "?paymentCancel=true", cookies, m_site.NewGuiHost);
			Assert.True(a.Status == 302, a.ToString());
			Assert.EndsWith("/std/CheckoutContactInfo.aspx", a.Location);
			a = m_site.Get("/AjaxRequestHandler.aspx?pi=std/afterexternalcheckoutpaymentinfo.aspx", cookies, m_site.NewGuiHost, "<Event id=\"payment\" event=\"updateBizObj\" />");
			Assert.True(a.Status == 200, a.ToString());
			Match token = Regex.Match(a.Body, "gotoView=\"https://www.paypal.com/cgi-bin/webscr\\?cmd=_express-checkout&amp;token=(EC-\\d+)\"");
			Assert.True(token.Success, a.Body);
			return token.Groups[1].Value;
		}

		string payments(Guid orderId)
		{
			return m_site.Sql("SELECT SUM(amount) FROM eComSalesOrderPayments WHERE orderId = @p0 AND processorId = @p1", orderId, new Guid(PayPalExpress)) + "";
		}

		[Fact]
		public void ThePaymentAtPayPalIsRecordedWhenPaidAndTheWizardMovesOn()
		{
			takePayPal();
			using (var services = new Services(m_site.CommercePort))
			{
				Guid orderId;
				CookieContainer cookies = orderSession(out orderId);
				string token = payAtPayPal(cookies);
				Assert.Contains("METHOD=SetExpressCheckout", services.LastPaymentRequest);
				Assert.Contains("AMT=25.00", services.LastPaymentRequest);

				// The buyer comes back; the gateway declines: no payment, the wizard goes back a step.
				string back = Page + "?token=" + token + "&PayerID=P" + token.Substring(3);
				SiteFixture.Answer a = m_site.Get(back, cookies, m_site.NewGuiHost);
				Assert.True(a.Status == 302, a.ToString());
				Assert.EndsWith("/std/CheckoutContactInfo.aspx", a.Location);
				Assert.Equal("", payments(orderId));

				// Paid: the payment is recorded and the wizard moves on to the checkout's last step.
				services.Pay = true;
				a = m_site.Get(back, cookies, m_site.NewGuiHost);
				Assert.True(a.Status == 302, a.ToString());
				Assert.EndsWith("/std/CheckoutComplete.aspx", a.Location);
				Assert.Contains("METHOD=DoExpressCheckoutPayment", services.LastPaymentRequest);
				Assert.Equal(25.00m, decimal.Parse(payments(orderId)));
			}
		}

		/// <summary>The buyer's name and address go to PayPal as entered, an "&amp;" in them too.</summary>
		[Fact]
		public void TheBuyersAddressGoesToPayPalAsEntered()
		{
			takePayPal();
			using (var services = new Services(m_site.CommercePort))
			{
				Guid orderId, contactId = Guid.NewGuid();
				CookieContainer cookies = orderSession(out orderId);
				m_site.Sql("INSERT INTO Contacts (id, companyId, firstName, lastName) VALUES (@p0, @p1, N'Ann', N'Smith & Sons')", contactId, new Guid(NewGui));
				m_site.Sql("INSERT INTO Addresses (id, contactId, street1, city, stateProvince, zipCode, countryCode, isPrimary) VALUES (@p0, @p1, N'1 Mill & Main St', N'Ely', N'NV', N'89301', 'US', 1)", Guid.NewGuid(), contactId);
				m_site.Sql("UPDATE eComSalesOrders SET contactId = @p0 WHERE id = @p1", contactId, orderId);
				payAtPayPal(cookies);
				var request = System.Web.HttpUtility.ParseQueryString(services.LastPaymentRequest);
				Assert.Equal("1 Mill & Main St", request["SHIPTOSTREET"]);
				Assert.Equal("25.00", request["AMT"]);
			}
		}

		/// <summary>NewGui/std/AfterExternalPayment.aspx: its "paypal" process completes the payment and the wizard
		/// goes on from its stored step (the contact step, where the cancel left it; this page is no wizard step).
		/// Declined: nothing is recorded, the wizard stays on that step. Paid: the one payment is recorded, the
		/// wizard marks the payment step done too and moves on to the last step.</summary>
		[Fact]
		public void AfterExternalPaymentRecordsOnlyAPaidPayment()
		{
			takePayPal();
			using (var services = new Services(m_site.CommercePort))
			{
				Guid orderId;
				CookieContainer cookies = orderSession(out orderId);
				payAtPayPal(cookies);
				SiteFixture.Answer a = m_site.Get("/std/AfterExternalPayment.aspx", cookies, m_site.NewGuiHost);
				Assert.True(a.Status == 302, a.ToString());
				Assert.EndsWith("/std/CheckoutContactInfo.aspx", a.Location);
				Assert.Equal("", payments(orderId));

				services.Pay = true;
				a = m_site.Get("/std/AfterExternalPayment.aspx", cookies, m_site.NewGuiHost);
				Assert.True(a.Status == 302, a.ToString());
				Assert.EndsWith("/std/CheckoutComplete.aspx", a.Location);
				Assert.Contains("METHOD=DoExpressCheckoutPayment", services.LastPaymentRequest);
				Assert.Equal(25.00m, decimal.Parse(payments(orderId)));
			}
		}
	}
}
