// Stand-in for the outside web sites the site reads: the YouTube REST service (http://www.youtube.com/api2_rest,
// method youtube.videos.list_by_user) and plain pages and images (YouTube thumbnails, forum sites that are
// scarfed). It listens on 127.0.0.1 and is reached as the HTTP proxy of the program (the default web proxy),
// so requests arrive with their absolute URLs. Videos of a user come from DATA/<user>.xml
// (<video_list><video>...</video></video_list>); any other URL is answered with the file DATA/<host>/<path>,
// e.g. DATA/img.youtube.com/vi/ID/default.jpg. Requests for a host given as --forward HOST=URL are passed on
// to URL with their path and query (the geocoder, maps.google.com/maps/geo, to the commerce stand-in's).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace WebStandIn
{
	static class Program
	{
		static string s_data = "data";
		static readonly System.Collections.Generic.Dictionary<string, string> s_forward = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		static int Main(string[] args)
		{
			int port = 0;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port") port = int.Parse(args[i + 1]);
				else if (args[i] == "--data") s_data = args[i + 1];
				else if (args[i] == "--forward") s_forward[args[i + 1].Split('=')[0]] = args[i + 1].Substring(args[i + 1].IndexOf('=') + 1).TrimEnd('/');
			}
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			Console.Out.Flush();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => serve(client)) { IsBackground = true }.Start();
			}
		}

		static void serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				var reader = new StreamReader(stream, Encoding.ASCII);
				string requestLine = reader.ReadLine();
				string host = null;
				for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
					if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
						host = line.Substring(5).Trim();
				string target = requestLine == null ? "/" : requestLine.Split(' ')[1];
				Uri url = target.StartsWith("/") ? new Uri("http://" + (host ?? "localhost") + target) : new Uri(target);
				byte[] body;
				string type = "text/xml";
				int status = 200;
				if (s_forward.ContainsKey(url.Host))
					using (var web = new WebClient { Proxy = null })
						try
						{
							body = web.DownloadData(s_forward[url.Host] + url.PathAndQuery);
							type = web.ResponseHeaders[HttpResponseHeader.ContentType];
						}
						catch (WebException e)
						{
							status = 502;
							body = Encoding.UTF8.GetBytes(e.Message);
						}
				else if (url.AbsolutePath.EndsWith("/api2_rest"))
					body = Encoding.UTF8.GetBytes(listByUser(System.Web.HttpUtility.ParseQueryString(url.Query)));
				else
				{
					string file = Path.Combine(s_data, url.Host + url.AbsolutePath.Replace('/', Path.DirectorySeparatorChar));
					type = "application/octet-stream";
					if (File.Exists(file))
						body = File.ReadAllBytes(file);
					else
					{
						status = 404;
						body = new byte[0];
					}
				}
				byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
					status, status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Gateway", type, body.Length));
				stream.Write(head, 0, head.Length);
				stream.Write(body, 0, body.Length);
			}
		}

		/// <summary>One page (page, per_page) of the videos of the user, with their total count.</summary>
		static string listByUser(System.Collections.Specialized.NameValueCollection query)
		{
			string user = query["user"] ?? "";
			string file = Path.Combine(s_data, user + ".xml");
			if (query["method"] != "youtube.videos.list_by_user" || user.IndexOfAny(Path.GetInvalidFileNameChars()) != -1 || !File.Exists(file))
				return "<ut_response status=\"fail\"><description>No videos for user " + System.Security.SecurityElement.Escape(user) + "</description></ut_response>";
			var doc = new XmlDocument();
			doc.Load(file);
			XmlNodeList videos = doc.SelectNodes("/video_list/video");
			int perPage = int.Parse(query["per_page"] ?? "20"), page = int.Parse(query["page"] ?? "1");
			var sb = new StringBuilder("<ut_response status=\"ok\"><video_list><total>" + videos.Count + "</total>");
			for (int i = (page - 1) * perPage; i < videos.Count && i < page * perPage; i++)
				sb.Append(videos[i].OuterXml);
			return sb.Append("</video_list></ut_response>").ToString();
		}
	}
}
