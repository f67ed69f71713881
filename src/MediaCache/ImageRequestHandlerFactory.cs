/*
 * Hands each image request to an ImageRequestHandler chosen by the catalog name in its URL,
 * creating one handler per name on first use and reusing it afterwards. The handler table and the
 * name prefix are static, so all factory instances share them, and each construction reads the
 * prefix from application data again.
 */
using System;
using System.Collections;
using System.Web;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;

using Alronia;

namespace MediaCache
{
	public class ImageRequestHandlerFactory : IHttpHandlerFactory
	{
        protected static IDictionary m_handlers = new Hashtable();
        protected static string s_mediaCacheNamePrefix;

        public ImageRequestHandlerFactory()
        {
            s_mediaCacheNamePrefix = ((IDictionary)Application.globalApp.appData)["MediaCacheNamePrefix"].ToString();
        }

        #region IHttpHandlerFactory Members
        public void ReleaseHandler(IHttpHandler handler)
        {}

        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            string catalogName = getCatalogName(url, context);
            IHttpHandler ret = m_handlers[catalogName] as IHttpHandler;

            if (ret == null)
                m_handlers[catalogName] = ret = new ImageRequestHandler(catalogName);

            return ret;
        }
        #endregion

        protected string getCatalogName(string name, HttpContext context)
        {
            string appPath = context.Request.ApplicationPath;

            // The application path is cut, plus its slash unless the app sits at the root. E.g.
            // with path "/site" and prefix "media-", "/site/media-photos/a.jpg" becomes
            // "photos/a.jpg" after the prefix is removed, and "photos" is returned.
            string nameWithoutApp = name.Substring(appPath.Length + (appPath == "/" ? 0 : 1 ));
            string nameWithoutGuid = nameWithoutApp;
            int pos = 0;

            pos = nameWithoutGuid.IndexOf(s_mediaCacheNamePrefix);
            if (pos != -1)
                nameWithoutGuid = nameWithoutGuid.Substring(pos + s_mediaCacheNamePrefix.Length);

            // at this point, we have "/subDir/[guid-]catalogName?a=(...)"
            pos = nameWithoutGuid.IndexOf('/');
            if (pos != -1)
            {
                nameWithoutGuid = nameWithoutGuid.Substring(0, pos);
                return nameWithoutGuid;
            }

            // Null when no slash follows the catalog name.
            return null;
        }
	}
}
