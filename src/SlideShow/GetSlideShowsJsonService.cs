/*
 * Answers a REST request with the slide shows from the getSlideShows rule, shaped into one
 * response bizobj.
 */
using Swaf.RestServices;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Articles;

namespace SlideShow {
    public class GetSlideShowsJsonService : ArticleBaseRestServiceHandler {
        public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
        {
            ArticleListOptions options = buildOptions(req);
            // The rule is run with no arguments, so options built from the request do not narrow
            // the list.
            IResults results = Application.currentApp.ruleMgr.execute("getSlideShows");
            IBizObjList slideShows = results.CallResults as IBizObjList;
            // The response bizobj is built from the list by the base handler, and success is
            // returned whatever the list holds.
            IBizObj responseBizObj = calcResponseBizObj(slideShows);
            return new RestServiceCallResponse(responseBizObj, RestServiceCallResponse.Result.success);
        }
    }
}
