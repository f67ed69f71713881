// Stand-in for the outside services of the commerce modules, on 127.0.0.1: the FedEx Rate web service
// (SOAP getRates, rates worked out from the packages asked about), Amazon ECS ItemSearch (over the
// items given to AddItem), the PayPal NVP API (DoDirectPayment and Express Checkout), the Authorize.Net
// AIM gateway and a geocoder (places given to AddPlace, or run on its own, read from the file after --places:
// one a line, "zip code,latitude,longitude", # starts a comment). The payment gateways decline every payment
// until Pay is set (or, run on its own, a test posts "true" to /standin/pay).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Amazon.ECS.Model;
using GarnoRio.FedexRates;

namespace CommerceStandIn
{
	public class CommerceStandIn : IDisposable
	{
		readonly HttpListener m_listener = new HttpListener();
		readonly List<KeyValuePair<string, Item>> m_items = new List<KeyValuePair<string, Item>>();
		readonly Dictionary<string, double[]> m_places = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, NameValueCollection> m_expressTokens = new Dictionary<string, NameValueCollection>();
		int m_lastTransaction = 1000;

		/// <summary>When false (the default) every payment is declined.</summary>
		public bool Pay { get; set; }

		/// <summary>The last payment request body received, for callers that want to see what was sent.</summary>
		public string LastPaymentRequest { get; private set; }

		public CommerceStandIn(params int[] ports)
		{
			foreach (int port in ports)
				m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			m_listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		public void AddItem(string brand, Item item) { lock (m_items) m_items.Add(new KeyValuePair<string, Item>(brand, item)); }

		/// <summary>Makes the geocoder place addresses with this postal code at the given point.</summary>
		public void AddPlace(string zipCode, double latitude, double longitude) { lock (m_places) m_places[zipCode] = new[] { latitude, longitude }; }

		public void Dispose() { m_listener.Close(); }

		static int Main(string[] args)
		{
			string[] places = args.SkipWhile(a => a != "--places").Skip(1).Take(1).ToArray();
			int[] ports = args.Except(places).Where(a => a != "--places").Select(int.Parse).ToArray();
			using (CommerceStandIn standIn = new CommerceStandIn(ports.Length == 0 ? new[] { 8091, 8092 } : ports))
			{
				foreach (string[] p in places.SelectMany(File.ReadAllLines).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split(',')))
					standIn.AddPlace(p[0].Trim(), double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture));
				Console.WriteLine("listening; press Enter to stop");
				// Started in the background (tools/site.sh) it has no console: it runs until killed.
				if (Console.ReadLine() == null)
					Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}

		void serve()
		{
			while (m_listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = m_listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(delegate { answer(ctx); });
			}
		}

		void answer(HttpListenerContext ctx)
		{
			string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
			string path = ctx.Request.Url.AbsolutePath, reply, type = "text/plain";
			try
			{
				if (path.EndsWith("/rate")) { reply = fedexRates(body); type = "text/xml"; }
				else if (path.EndsWith("/onca/xml")) { reply = itemSearch(ctx.Request.QueryString); type = "text/xml"; }
				else if (path.EndsWith("/nvp")) reply = payPal(HttpUtility.ParseQueryString(LastPaymentRequest = body));
				else if (path.EndsWith("/transact.dll")) reply = authorizeNet(HttpUtility.ParseQueryString(LastPaymentRequest = body));
				else if (path.EndsWith("/maps/geo")) reply = geocode(ctx.Request.QueryString["q"]);
				// A test's own calls to a stand-in started on its own (tools/site.sh): pay from now on (body "true") or
				// decline again, and the last payment request.
				else if (path == "/standin/pay") { Pay = body == "true"; reply = ""; }
				else if (path == "/standin/lastPayment") reply = LastPaymentRequest ?? "";
				else { ctx.Response.StatusCode = 404; reply = "no such service"; }
			}
			catch (Exception e) { ctx.Response.StatusCode = 500; reply = e.Message; }
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			ctx.Response.ContentType = type + "; charset=utf-8";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		string nextTransactionId() { return (Interlocked.Increment(ref m_lastTransaction)).ToString(); }

		#region FedEx rates
		static readonly XmlSerializer s_rateRequest = new XmlSerializer(typeof(RateRequest), new XmlRootAttribute("RateRequest") { Namespace = RateService.Ns });
		static readonly XmlSerializer s_rateReply = new XmlSerializer(typeof(RateReply), new XmlRootAttribute("RateReply") { Namespace = RateService.Ns });

		/// <summary>
		/// Each package is charged on its billable weight in whole pounds: the larger of its weight and its
		/// dimensional weight (inches L x W x H / 139). Ground costs 8.00 + 1.10/lb, 2 day 15.00 + 2.50/lb and
		/// standard overnight 25.00 + 4.00/lb per package.
		/// </summary>
		string fedexRates(string soap)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(soap);
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("r", RateService.Ns);
			RateRequest request = (RateRequest)s_rateRequest.Deserialize(new XmlNodeReader(doc.SelectSingleNode("//r:RateRequest", ns)));

			RateReply reply = new RateReply { HighestSeverity = NotificationSeverityType.SUCCESS };
			if (request.ClientDetail == null || string.IsNullOrEmpty(request.ClientDetail.AccountNumber) || request.WebAuthenticationDetail == null
				|| string.IsNullOrEmpty(request.WebAuthenticationDetail.UserCredential.Key))
			{
				reply.HighestSeverity = NotificationSeverityType.ERROR;
				reply.Notifications = new[] { new Notification { Severity = NotificationSeverityType.ERROR, Source = "prof", Code = "1000", Message = "Authentication Failed" } };
			}
			else
			{
				var services = new List<object[]>();
				if (request.CarrierCodes.Contains(CarrierCodeType.FDXG))
					services.Add(new object[] { "FEDEX_GROUND", 8.00m, 1.10m });
				if (request.CarrierCodes.Contains(CarrierCodeType.FDXE))
				{
					services.Add(new object[] { "FEDEX_2_DAY", 15.00m, 2.50m });
					services.Add(new object[] { "STANDARD_OVERNIGHT", 25.00m, 4.00m });
				}
				reply.RateReplyDetails = services.Select(s => new RateReplyDetail
				{
					ServiceType = (string)s[0],
					RatedShipmentDetails = new[] { new RatedShipmentDetail { ShipmentRateDetail = new ShipmentRateDetail {
						RateType = ReturnedRateType.PAYOR_ACCOUNT,
						TotalNetCharge = new Money { Currency = "USD", Amount = request.RequestedShipment.RequestedPackages.Sum(p => (decimal)s[1] + (decimal)s[2] * billableWeight(p)) } } } }
				}).ToArray();
			}
			StringWriter body = new StringWriter();
			s_rateReply.Serialize(body, reply);
			string xml = body.ToString();
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
				+ xml.Substring(xml.IndexOf("?>") + 2) + "</soap:Body></soap:Envelope>";
		}

		static decimal billableWeight(RequestedPackage p)
		{
			decimal toInches = p.Dimensions.Units == LinearUnits.CM ? 1 / 2.54m : 1m;
			decimal dim = decimal.Parse(p.Dimensions.Length) * decimal.Parse(p.Dimensions.Width) * decimal.Parse(p.Dimensions.Height) * toInches * toInches * toInches / 139m;
			decimal weight = p.Weight.Units == WeightUnits.KG ? p.Weight.Value * 2.20462m : p.Weight.Value;
			return Math.Ceiling(Math.Max(weight, dim));
		}
		#endregion

		#region Amazon ECS
		const string EcsNs = "http://webservices.amazon.com/AWSECommerceService/2011-08-01";

		/// <summary>Items whose part number contains the keywords, of the brand when one is asked for.</summary>
		string itemSearch(NameValueCollection q)
		{
			if (q["Operation"] != "ItemSearch" || string.IsNullOrEmpty(q["AWSAccessKeyId"]) || string.IsNullOrEmpty(q["Signature"]))
				throw new ArgumentException("not a signed ItemSearch request");
			string keywords = q["Keywords"] ?? "";
			Items found = new Items();
			lock (m_items)
				found.Item.AddRange(m_items.Where(i => (i.Value.ItemAttributes.MPN ?? "").IndexOf(keywords, StringComparison.OrdinalIgnoreCase) >= 0
					&& (q["Brand"] == null || string.Equals(i.Key, q["Brand"], StringComparison.OrdinalIgnoreCase))).Select(i => i.Value));
			ItemSearchResponse response = new ItemSearchResponse();
			if (found.Item.Count > 0)
				response.Items.Add(found);
			StringWriter xml = new StringWriter();
			new XmlSerializer(typeof(ItemSearchResponse), EcsNs).Serialize(xml, response);
			return xml.ToString();
		}
		#endregion

		#region Payment gateways
		static string nvp(params string[] pairs)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < pairs.Length; i += 2)
				sb.Append(sb.Length == 0 ? "" : "&").Append(pairs[i]).Append('=').Append(HttpUtility.UrlEncode(pairs[i + 1] ?? ""));
			return sb.ToString();
		}

		static string nvpFailure(string code, string shortMessage, string longMessage)
		{
			return nvp("ACK", "Failure", "L_ERRORCODE0", code, "L_SHORTMESSAGE0", shortMessage, "L_LONGMESSAGE0", longMessage);
		}

		string payPal(NameValueCollection f)
		{
			if (string.IsNullOrEmpty(f["USER"]) || string.IsNullOrEmpty(f["PWD"]) || string.IsNullOrEmpty(f["SIGNATURE"]))
				return nvpFailure("10002", "Security error", "Security header is not valid");
			switch (f["METHOD"])
			{
				case "DoDirectPayment":
					if (!Pay)
						return nvpFailure("15005", "Processor Decline", "This transaction cannot be processed.");
					return nvp("ACK", "Success", "TRANSACTIONID", nextTransactionId(), "AMT", f["AMT"],
						"AVSCODE", string.IsNullOrEmpty(f["ZIP"]) ? "N" : "Y", "CVV2MATCH", string.IsNullOrEmpty(f["CVV2"]) ? "N" : "M");
				case "SetExpressCheckout":
					string token = "EC-" + nextTransactionId();
					lock (m_expressTokens) m_expressTokens[token] = f;
					return nvp("ACK", "Success", "TOKEN", token);
				case "GetExpressCheckoutDetails":
				case "DoExpressCheckoutPayment":
					NameValueCollection set;
					lock (m_expressTokens)
						if (f["TOKEN"] == null || !m_expressTokens.TryGetValue(f["TOKEN"], out set))
							return nvpFailure("10410", "Invalid token", "Invalid token.");
					string payerId = "P" + f["TOKEN"].Substring(3);
					if (f["METHOD"] == "GetExpressCheckoutDetails")
					{
						string[] name = (set["NAME"] ?? "").Split(new[] { ' ' }, 2);
						return nvp("ACK", "Success", "TOKEN", f["TOKEN"], "PAYERID", payerId, "PAYERSTATUS", "verified",
							"FIRSTNAME", name[0], "LASTNAME", name.Length > 1 ? name[1] : "", "SHIPTOSTREET", set["SHIPTOSTREET"],
							"SHIPTOCITY", set["SHIPTOCITY"], "SHIPTOSTATE", set["SHIPTOSTATE"], "SHIPTOZIP", set["SHIPTOZIP"],
							"SHIPTOCOUNTRYCODE", set["SHIPTOCOUNTRY"], "AMT", set["AMT"]);
					}
					if (f["PAYERID"] != payerId)
						return nvpFailure("10406", "Transaction refused because of an invalid argument", "The PayerID value is invalid.");
					if (!Pay)
						return nvpFailure("10417", "Transaction cannot complete.", "Instruct the customer to use an alternative payment method.");
					return nvp("ACK", "Success", "TOKEN", f["TOKEN"], "TRANSACTIONID", nextTransactionId(), "TRANSACTIONTYPE", "expresscheckout",
						"PAYMENTTYPE", "instant", "ORDERTIME", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), "AMT", f["AMT"],
						"PAYMENTSTATUS", "Completed", "PENDINGREASON", "None");
				default:
					return nvpFailure("81002", "Unspecified Method", "Method Specified is not Supported");
			}
		}

		/// <summary>AIM replies are comma separated: response code, subcode, reason code, reason text, auth code, AVS, transaction id.</summary>
		string authorizeNet(NameValueCollection f)
		{
			decimal amount;
			if (string.IsNullOrEmpty(f["x_login"]) || string.IsNullOrEmpty(f["x_tran_key"]))
				return "3,1,13,The merchant login ID or password is invalid or the account is inactive.,,P,0";
			if (!decimal.TryParse(f["x_amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
				return "3,1,5,A valid amount is required.,,P,0";
			if (!Pay)
				return "2,1,2,This transaction has been declined.,,N,0";
			string id = nextTransactionId();
			return string.Format("1,1,1,This transaction has been approved.,A{0},{1},{2}", id, string.IsNullOrEmpty(f["x_zip"]) ? "S" : "Y", id);
		}
		#endregion

		#region Geocoding
		/// <summary>Places an address by the postal code in it (the fourth part of "street, city, state, zip, country").</summary>
		string geocode(string q)
		{
			string[] parts = (q ?? "").Split(',').Select(p => p.Trim(' ', '+')).ToArray();
			double[] point = null;
			lock (m_places)
				if (parts.Length < 4 || !m_places.TryGetValue(parts[3], out point))
					return "{\"name\":\"" + HttpUtility.JavaScriptStringEncode(q) + "\",\"Status\":{\"code\":602,\"request\":\"geocode\"}}";
			return string.Format(CultureInfo.InvariantCulture, "{{\"name\":\"{0}\",\"Status\":{{\"code\":200,\"request\":\"geocode\"}},\"Placemark\":[{{\"Point\":{{\"coordinates\":[{1},{2},0]}}}}]}}",
				HttpUtility.JavaScriptStringEncode(q), point[1], point[0]);
		}
		#endregion
	}
}
