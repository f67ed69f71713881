using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Alronia.Tests
{
	/// <summary>
	/// The site under nginx and fastcgi-mono-server4 with its own SQL Server stand-in, started by
	/// tools/site.sh on free ports once for the tests of the "site" collection.
	/// </summary>
	public class SiteFixture : IDisposable
	{
		readonly string m_run = Path.Combine(Path.GetTempPath(), "alronia-site-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = freePort(), DbPort = freePort(), CommercePort = freePort();

		/// <summary>The host of the seeded company with site path /NewGui (a host with a port is looked up with it).</summary>
		public string NewGuiHost { get { return "newgui.localhost:" + Port; } }

		public SiteFixture()
		{
			site("start");
			Sql("UPDATE CompanyBasicSettings SET domainNames = @p0 WHERE companyId = 'c0000000-0000-4000-8000-000000000002'", NewGuiHost);
			// The first request starts the application; it may be cut off when its app domain restarts.
			for (int i = 0; i < 3 && Get("/rss.aspx").Status != 200; i++)
				System.Threading.Thread.Sleep(2000);
		}

		public void Dispose()
		{
			site("stop");
			Directory.Delete(m_run, true);
		}

		public class Answer
		{
			public int Status;
			public string Type, Body, Location;
			public byte[] Data;
			public CookieContainer Cookies;

			/// <summary>The exception and message of an ASP.NET error page, else the start of the body.</summary>
			public override string ToString()
			{
				Match m = Regex.Match(Body, @"<h1>(.*?)</h1>\s*<h2[^>]*>(.*?)</h2>", RegexOptions.Singleline);
				return Status + ": " + (m.Success ? m.Groups[1].Value + ": " + WebUtility.HtmlDecode(m.Groups[2].Value) : Body.Substring(0, Math.Min(Body.Length, 300)));
			}
		}

		/// <summary>A request in the session of the cookies (a new one when null) to the site as host.</summary>
		public Answer Get(string path, CookieContainer cookies = null, string host = null, string post = null)
		{
			var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
			req.Timeout = 120000;
			req.AllowAutoRedirect = false;
			req.CookieContainer = cookies = cookies ?? new CookieContainer();
			if (host != null)
				req.Host = host;
			if (post != null)
			{
				req.Method = "POST";
				req.ContentType = "text/xml";
				byte[] data = Encoding.UTF8.GetBytes(post);
				req.GetRequestStream().Write(data, 0, data.Length);
			}
			HttpWebResponse rsp;
			try { rsp = (HttpWebResponse)req.GetResponse(); }
			catch (WebException e) when (e.Response != null) { rsp = (HttpWebResponse)e.Response; }
			using (rsp)
			using (var data = new MemoryStream())
			{
				rsp.GetResponseStream().CopyTo(data);
				return new Answer { Status = (int)rsp.StatusCode, Type = rsp.ContentType, Location = rsp.Headers["Location"], Cookies = cookies,
					Data = data.ToArray(), Body = Encoding.UTF8.GetString(data.ToArray()) };
			}
		}

		/// <summary>Runs SQL on the site's database; the result is the first value of the first row.</summary>
		public object Sql(string sql, params object[] values)
		{
			using (var con = new SqlConnection("Data Source=127.0.0.1," + DbPort + ";Initial Catalog=Alronia;User ID=alronia;Password=alronia;Encrypt=false"))
			using (var cmd = new SqlCommand(sql, con))
			{
				for (int i = 0; i < values.Length; i++)
					cmd.Parameters.AddWithValue("@p" + i, values[i]);
				con.Open();
				return cmd.ExecuteScalar();
			}
		}

		void site(string command)
		{
			var psi = new ProcessStartInfo("bash", "tools/site.sh " + command);
			psi.WorkingDirectory = TestSite.RepoRoot;
			psi.UseShellExecute = false;
			psi.RedirectStandardError = true;
			psi.EnvironmentVariables["SITE_BUILD"] = "0";
			psi.EnvironmentVariables["SITE_RUN"] = m_run;
			psi.EnvironmentVariables["SITE_PORT"] = Port.ToString();
			psi.EnvironmentVariables["SITE_DB_PORT"] = DbPort.ToString();
			psi.EnvironmentVariables["SITE_COMMERCE_PORT"] = CommercePort.ToString();
			psi.EnvironmentVariables["SITE_SALESFORCE_PORT"] = freePort().ToString();
			psi.EnvironmentVariables["SITE_WEB_PROXY_PORT"] = freePort().ToString();
			psi.EnvironmentVariables["SITE_FCGI_PORT"] = freePort().ToString();
			psi.EnvironmentVariables["SITE_SMTP_PORT"] = freePort().ToString();
			using (Process p = Process.Start(psi))
			{
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, "tools/site.sh " + command + ": " + err);
			}
		}

		static int freePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}

	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<SiteFixture> { }

	[Collection("site")]
	public class SiteHostingTests
	{
		readonly SiteFixture m_site;

		public SiteHostingTests(SiteFixture site) { m_site = site; }

		[Fact]
		public void ThePageAnswersThroughNginx()
		{
			SiteFixture.Answer a = m_site.Get("/rss.aspx");
			// Without an id the rss page answers an empty text/xml document.
			Assert.True(a.Status == 200, a.ToString());
			Assert.StartsWith("text/xml", a.Type);
		}
	}
}
