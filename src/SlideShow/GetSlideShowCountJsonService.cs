/*
 * Returns the result of the getSlideShows rule as a REST response.
 */
using Swaf.RestServices;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Articles;

namespace SlideShow {
    public class GetSlideShowCountJsonService : ArticleBaseRestServiceHandler {
        public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
        {
            IResults results = Application.currentApp.ruleMgr.execute("getSlideShows");
            IBizObjList slideShows = results.CallResults as IBizObjList;
            // The raw rule result is sent back unchanged and always flagged success, whatever the
            // rule returned.
            return new RestServiceCallResponse(results.CallResults, RestServiceCallResponse.Result.success);
        }
    }
}
