using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using Swaf;
using Swaf.BizObj;

namespace Alronia
{
	/// <summary>
	/// Serves the files of the file-system caches, at urls made by getFileSysFiles:
	/// "/filesys[/companyShortName]/cacheName[/dir...]/fileName"; a POST there uploads the file.
	/// </summary>
	public class FileSysFileRequestHandler : IHttpHandler, IRequiresSessionState
	{
		public bool IsReusable { get { return true; } }

		public void ProcessRequest(HttpContext context)
		{
			IApplication app = Application.currentApp;
			string path = context.Request.Path;
			int pos = path.IndexOf("/filesys/", StringComparison.OrdinalIgnoreCase);
			// Everything after "/filesys/" is split on '/', and empty segments are dropped. A path
			// without "/filesys/" yields no parts and ends in a 404.
			string[] parts = pos == -1 ? new string[0] : path.Substring(pos + "/filesys/".Length).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

			// The company short name is in the url only when the company has one.
			int first = 0;
			IBizObj user = app.securityMgr.currentPrincipal == null ? null : app.securityMgr.currentPrincipal.additionalInfo as IBizObj;
			IBizObj company = user == null ? null : app.ruleMgr.execute("getCachedCompanyInfo", user.get("activeCompanyId")).CallResults as IBizObj;
			// The first segment is taken as the company short name only when at least three
			// segments exist. For example, "/filesys/acme/docs/a.txt" with short name "acme" gives
			// first = 1, so the cache is "docs" and the file is "a.txt".
			if (company != null && parts.Length > 2 && !Cmn.IsEmpty(company.get("shortName")) && parts[0] == (string)company.get("shortName"))
				first = 1;

			MediaStream file = null;
			// A cache name and a file name are both needed; fewer than two segments after the
			// company ends in a 404.
			if (parts.Length - first >= 2)
			{
				IBizObj info = app.bizObjMgr.create("FileSysFile");
				info.put("cacheName", parts[first]);
				// Middle segments are joined with ':'. For example, "/filesys/c/x/y/f" gives
				// "x:y", and "/filesys/c/f" gives "".
				info.put("baseDirectory", String.Join(":", parts, first + 1, parts.Length - first - 2));
				info.put("name", parts[parts.Length - 1]);
				if (context.Request.HttpMethod == "POST")
				{
					// A part of an upload (Swaf.Net.WebClient.uploadFile), "Content-Range: start-end/total".
					Match range = Swaf.Net.WebClient.ContentRangeRegex.Match(context.Request.Headers["Content-Range"] ?? "");
					info.put("parentName", info.get("baseDirectory"));
					info.put("data", new Binary(context.Request.InputStream, false));
					info.put("multipart", range.Success);
					if (range.Success)
					{
						// Groups 1 to 3 are start, end and total. The regex match is what keeps
						// long.Parse from seeing non-numeric text.
						info.put("partStartPos", long.Parse(range.Groups[1].Value));
						info.put("partEndPos", long.Parse(range.Groups[2].Value));
						info.put("size", long.Parse(range.Groups[3].Value));
					}
					if (app.ruleMgr.execute("updateFileSysFile", info).ExceptionInfo != null)
						context.Response.StatusCode = 500;
					// A POST never writes a body. Only a rule failure changes the status, to 500.
					return;
				}
				info.put("includeBinary", true);
				IResults rc = app.ruleMgr.execute("getFileSysFileDetails", info);
				IBizObj details = rc.CallResults as IBizObj;
				if (rc.ExceptionInfo == null && details != null)
					file = details.get("data") as MediaStream;
			}

			if (file == null)
			{
				context.Response.StatusCode = 404;
				return;
			}

			// The stream is disposed once its bytes are copied to the response.
			using (file)
			{
				context.Response.ContentType = file.MimeType;
				file.DataStream.CopyTo(context.Response.OutputStream);
			}
		}
	}
}
