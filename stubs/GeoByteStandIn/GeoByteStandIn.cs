// Stand-in for the GeoBytes IP locator web service (IpLocator.htm?GetLocation&template=xml.txt&IpAddress=...).
// Usage: GeoByteStandIn --port N --data FILE. FILE has one known address a line:
// ip,countryid,country,code,region,city,timezone,latitude,longitude. An unknown address gets an empty countryid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace GeoByteStandIn
{
	public static class Program
	{
		static readonly string[] s_fields = { "countryid", "country", "code", "region", "city", "timezone", "latitude", "longitude" };

		public static void Main(string[] args)
		{
			int port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
			Dictionary<string, string[]> known = new Dictionary<string, string[]>();
			foreach (string line in File.ReadAllLines(args[Array.IndexOf(args, "--data") + 1]))
				if (line.Trim().Length > 0)
				{
					string[] parts = line.Split(',');
					known[parts[0].Trim()] = parts;
				}

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			listener.Start();
			Console.WriteLine("listening on http://127.0.0.1:{0}/", port);
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				string ip = ctx.Request.QueryString["IpAddress"] ?? "";
				string[] values;
				known.TryGetValue(ip, out values);
				StringBuilder xml = new StringBuilder("<geobytes>");
				xml.AppendFormat("<ipaddress>{0}</ipaddress>", SecurityElement.Escape(ip));
				for (int i = 0; i < s_fields.Length; i++)
					xml.AppendFormat("<{0}>{1}</{0}>", s_fields[i], values != null && i + 1 < values.Length ? SecurityElement.Escape(values[i + 1].Trim()) : "");
				xml.Append("</geobytes>");
				byte[] body = Encoding.UTF8.GetBytes(xml.ToString());
				ctx.Response.ContentType = "text/xml";
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
		}
	}
}
