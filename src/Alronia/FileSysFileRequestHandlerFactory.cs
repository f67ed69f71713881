/*
 * Hands ASP.NET the same shared FileSysFileRequestHandler for every request, whatever the context,
 * verb or path is, and does nothing when a handler is released.
 */
using System.Web;
using Swaf;
using Swaf.Xml;
using Swaf.Resource;
using Swaf.Container;


namespace Alronia
{
    public class FileSysFileRequestHandlerFactory : IHttpHandlerFactory
    {
        /// <summary>
        /// Created once and returned for every request, so this single instance serves all
        /// concurrent requests.
        /// </summary>
        protected static FileSysFileRequestHandler s_handler = new FileSysFileRequestHandler();
        public FileSysFileRequestHandlerFactory()
   	    {
   	    }


        #region IHttpHandlerFactory Members

        public void ReleaseHandler(IHttpHandler handler)
        {
        }

        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            return s_handler;
        }

        #endregion
    }
}
