/*
 * Two JSON service handlers, each running one rule and serializing the resulting list with
 * writeBizObjList. One returns the company's media cache libraries. The other returns the
 * directories of a single library.
 */
using System.Web.Security;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;

namespace MediaCache
{
    public class GetMediaLibrariesJsonService : BaseJsonWebServiceHandler
    {
        public override JsonWebServiceResponse getResponse(JsonWebServiceRequest req)
        {
            IResults rc = App.ruleMgr.execute("getCompanyMediaCacheLibraries");
            IBizObjList libraries = rc.CallResults as IBizObjList;

            return new JsonWebServiceResponse(writeBizObjList(libraries));
        }
    }

    public class GetMediaDirectoriesJsonService : BaseJsonWebServiceHandler
    {
        public override JsonWebServiceResponse getResponse(JsonWebServiceRequest req)
        {
            string libId = null;
            if (req.ListedParams.Count > 0)
                libId = req.ListedParams[0];

            // The library id comes from the first match in this order: the named libId, then the
            // first positional parameter, then the company's settings.defaultMediaCatalogName. For
            // example, ListedParams ["a"] with libId "b" gives "b".
            if (req.NamedParams.ContainsKey("libId"))
                libId = req.NamedParams["libId"];

            if (libId == null)
                libId = (string)ActiveCompany["settings.defaultMediaCatalogName"];

            IResults rc = App.ruleMgr.execute("getMediaItemDirectories", libId);
            IBizObjList libraries = rc.CallResults as IBizObjList;

            return new JsonWebServiceResponse(writeBizObjList(libraries));
        }
    }
}
