// Stand-in for the SalesForce partner web service (urn:partner.soap.sforce.com), on 127.0.0.1: the SOAP
// calls the SalesForce business rules make through their client (stubs/SalesForce). login checks the
// user's password (users given to AddUser or on the command line as NAME:PASSWORD) and answers a new
// session and the server to use next (this one); create keeps each record it is sent under a new id
// (003... for a Contact, 00Q... for a Lead); update changes the fields of a kept record. Calls with an
// unknown session are answered with the fault INVALID_SESSION_ID, a failed login with INVALID_LOGIN.
//   mono SalesForceStandIn.exe PORT [NAME:PASSWORD ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace SalesForceStandIn
{
	public class SalesForceStandIn : IDisposable
	{
		const string Partner = "urn:partner.soap.sforce.com";
		readonly HttpListener m_listener = new HttpListener();
		readonly Dictionary<string, string> m_users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly HashSet<string> m_sessions = new HashSet<string>();
		readonly Dictionary<string, Dictionary<string, string>> m_records = new Dictionary<string, Dictionary<string, string>>();
		int m_lastId;

		public SalesForceStandIn(int port)
		{
			m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			m_listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		/// <summary>The url a client logs in at.</summary>
		public static string LoginUrl(int port) { return string.Format("http://127.0.0.1:{0}/services/Soap/u/", port); }

		public void AddUser(string name, string password) { lock (m_users) m_users[name] = password; }

		/// <summary>A kept record's fields (with its "type"), or null.</summary>
		public IDictionary<string, string> Record(string id)
		{
			lock (m_records)
				return m_records.ContainsKey(id) ? new Dictionary<string, string>(m_records[id]) : null;
		}

		public void Dispose() { m_listener.Close(); }

		static int Main(string[] args)
		{
			using (var crm = new SalesForceStandIn(int.Parse(args[0])))
			{
				for (int i = 1; i < args.Length; i++)
					crm.AddUser(args[i].Substring(0, args[i].IndexOf(':')), args[i].Substring(args[i].IndexOf(':') + 1));
				Console.WriteLine("listening on 127.0.0.1:" + args[0]);
				Console.Out.Flush();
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
			string reply;
			try
			{
				var doc = new XmlDocument();
				doc.Load(ctx.Request.InputStream);
				var ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
				ns.AddNamespace("p", Partner);
				XmlElement call = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
				if (call.LocalName == "login")
					reply = login(call, "http://" + ctx.Request.Url.Authority + "/services/Soap/u/data");
				else
				{
					XmlNode session = doc.SelectSingleNode("/soap:Envelope/soap:Header/p:SessionHeader/p:sessionId", ns);
					lock (m_sessions)
						if (session == null || !m_sessions.Contains(session.InnerText))
							throw new SoapFault("INVALID_SESSION_ID", "Invalid Session ID found in SessionHeader");
					if (call.LocalName != "create" && call.LocalName != "update")
						throw new SoapFault("INVALID_OPERATION", "No such operation: " + call.LocalName);
					var results = new StringBuilder();
					foreach (XmlElement sObject in call.GetElementsByTagName("sObjects", Partner))
						results.Append(save(sObject, call.LocalName == "create"));
					reply = "<" + call.LocalName + "Response>" + results + "</" + call.LocalName + "Response>";
				}
			}
			catch (Exception e)
			{
				SoapFault f = e as SoapFault;
				ctx.Response.StatusCode = 500;
				reply = string.Format("<soap:Fault><faultcode>sf:{0}</faultcode><faultstring>{0}: {1}</faultstring></soap:Fault>",
					f == null ? "UNKNOWN_EXCEPTION" : f.Code, SecurityElement.Escape(e.Message));
			}
			byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
				+ "<soap:Body xmlns=\"" + Partner + "\">" + reply + "</soap:Body></soap:Envelope>");
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		string login(XmlElement call, string serverUrl)
		{
			string name = child(call, "username"), password = child(call, "password"), known;
			lock (m_users)
				if (name == null || !m_users.TryGetValue(name, out known) || known != password)
					throw new SoapFault("INVALID_LOGIN", "Invalid username, password, security token; or user locked out.");
			string session = Guid.NewGuid().ToString("N");
			lock (m_sessions)
				m_sessions.Add(session);
			return "<loginResponse><result><passwordExpired>false</passwordExpired><serverUrl>" + SecurityElement.Escape(serverUrl)
				+ "</serverUrl><sessionId>" + session + "</sessionId></result></loginResponse>";
		}

		/// <summary>Keeps a new record, or changes a kept one; answers its save result.</summary>
		string save(XmlElement sObject, bool create)
		{
			var fields = new Dictionary<string, string>();
			foreach (XmlNode n in sObject.ChildNodes)
				if (n is XmlElement)
					fields[n.LocalName] = n.InnerText;
			string id;
			fields.TryGetValue("Id", out id);
			fields.Remove("Id");
			lock (m_records)
			{
				if (create)
				{
					string type;
					fields.TryGetValue("type", out type);
					id = (type == "Contact" ? "003" : type == "Lead" ? "00Q" : "001") + (++m_lastId).ToString("D12");
					m_records[id] = fields;
				}
				else if (id != null && m_records.ContainsKey(id))
				{
					foreach (KeyValuePair<string, string> f in fields)
						if (f.Key != "type")
							m_records[id][f.Key] = f.Value;
				}
				else
					return "<result><errors><message>invalid cross reference id</message><statusCode>INVALID_CROSS_REFERENCE_KEY</statusCode></errors><success>false</success></result>";
			}
			return "<result><id>" + id + "</id><success>true</success></result>";
		}

		static string child(XmlElement e, string name)
		{
			XmlNodeList l = e.GetElementsByTagName(name, Partner);
			return l.Count == 0 ? null : l[0].InnerText;
		}

		class SoapFault : Exception
		{
			public readonly string Code;
			public SoapFault(string code, string message) : base(message) { Code = code; }
		}
	}
}
