/*
 * REST service that returns an article's attachment groups including their files, using the
 * current item id from the request options.
 */
using Swaf;
using Swaf.BGuid;
using Swaf.Logging;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.RestServices;
using Articles;
using Alronia;

namespace Articles
{
    public class GetArticleAttachmentGroupFilesRestService : BaseArticleAttachmentGroupRestService
    {
        public override RestServiceCallResponse getResponse(RestServiceCallRequest req) {
            ArticleListOptions opts = buildOptions(req);
            IResults rc = Swaf.Application.currentApp.ruleMgr.execute("getArticleAttachmentGroupsWithFiles", opts.CurrentItemId);
            // If the rule result is not a list, this is null and the response wraps null.
            IBizObjList objList = rc.CallResults as IBizObjList;
            return new RestServiceCallResponse(objList);
        }
    }
}
