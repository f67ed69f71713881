using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Alronia.Tests
{
	/// <summary>The site under nginx and fastcgi-mono-server4, started and stopped by tools/site.sh.</summary>
	public class SiteHostingTests
	{
		[Fact]
		public void ThePageAnswersThroughNginx()
		{
			string run = Path.Combine(Path.GetTempPath(), "alronia-site-" + Guid.NewGuid().ToString("N"));
			int port = freePort();
			try
			{
				site("start", run, port);
				var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/rss.aspx");
				req.Timeout = 120000;
				HttpWebResponse rsp;
				try { rsp = (HttpWebResponse)req.GetResponse(); }
				catch (WebException e) when (e.Response != null) { rsp = (HttpWebResponse)e.Response; }
				string body = new StreamReader(rsp.GetResponseStream()).ReadToEnd();
				// Without an id the rss page answers an empty text/xml document.
				Assert.True(rsp.StatusCode == HttpStatusCode.OK, (int)rsp.StatusCode + ": " + errorOf(body));
				Assert.StartsWith("text/xml", rsp.ContentType);
			}
			finally
			{
				site("stop", run, port);
				Directory.Delete(run, true);
			}
		}

		static void site(string command, string run, int port)
		{
			var psi = new ProcessStartInfo("bash", "tools/site.sh " + command);
			psi.WorkingDirectory = TestSite.RepoRoot;
			psi.UseShellExecute = false;
			psi.RedirectStandardError = true;
			psi.EnvironmentVariables["SITE_BUILD"] = "0";
			psi.EnvironmentVariables["SITE_RUN"] = run;
			psi.EnvironmentVariables["SITE_PORT"] = port.ToString();
			psi.EnvironmentVariables["SITE_FCGI_PORT"] = freePort().ToString();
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

		// The exception and message of an ASP.NET error page.
		static string errorOf(string page)
		{
			Match m = Regex.Match(page, @"<h1>(.*?)</h1>\s*<h2[^>]*>(.*?)</h2>", RegexOptions.Singleline);
			return m.Success ? m.Groups[1].Value + ": " + WebUtility.HtmlDecode(m.Groups[2].Value) : page.Substring(0, Math.Min(page.Length, 300));
		}
	}
}
