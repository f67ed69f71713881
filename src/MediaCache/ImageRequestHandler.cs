using System;
using System.Web;

using Swaf;

using Alronia;

namespace MediaCache
{
	/// <summary>
	/// Serves the images of one media cache: ".../img/CATALOG/ADJUSTMENT/path/file.jpg" gives
	/// that file scaled to the adjustment (an unknown adjustment gives the original). A trailing
	/// ".image" is not part of the file name.
	/// </summary>
	public class ImageRequestHandler : IHttpHandler
	{
		protected string m_catalogName;

		public ImageRequestHandler(string catalogName)
		{
			m_catalogName = catalogName;
		}

		public bool IsReusable { get { return true; } }

		public void ProcessRequest(HttpContext context)
		{
			string path = context.Request.Path;
			string rest = path.Substring(path.IndexOf("/" + m_catalogName + "/") + m_catalogName.Length + 2);
			if (rest.EndsWith(".image"))
				rest = rest.Substring(0, rest.Length - ".image".Length);
			int pos = rest.IndexOf('/');
			string adjustName = pos == -1 ? null : rest.Substring(0, pos);
			string name = rest.Substring(pos + 1);

			BaseImageCache cache = (BaseImageCache)Application.currentApp.appData["images." + m_catalogName];
			using (MediaStream ms = cache.getImageStream(name, adjustName))
			{
				if (ms == null)
				{
					context.Response.StatusCode = 404;
					return;
				}
				context.Response.ContentType = ms.MimeType;
				ms.DataStream.CopyTo(context.Response.OutputStream);
			}
		}
	}
}
