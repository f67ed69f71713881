/*
 * Turns a REST call's parameters into article list options. The first positional parameter becomes
 * the current item id, and each named parameter is copied onto the options property of the same
 * name. A pageSize parameter also turns paging on.
 */
using System;
using System.Web;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.RestServices;
using Guid = Swaf.BGuid.Guid;

namespace Articles
{
    public abstract class BaseArticleAttachmentGroupRestService : BaseRestServiceHandler
    {
        protected ArticleListOptions buildOptions(RestServiceCallRequest req)
        {
            ArticleListOptions options = new ArticleListOptions();
            if (req.ListedParams.Count > 0)
                options.CurrentItemId = new Guid(req.ListedParams[0]);

            // Basic details is only the default, because a named parameter for Details, applied in
            // the loop below, overrides it.
            options.Details = DetailLevel.basicDetails;
            Type aT = options.GetType();
            foreach (string key in req.NamedParams.Keys)
                Swaf.Cmn.callPropertySet(options, key, req.NamedParams[key], true, false);

            if (req.NamedParams.ContainsKey("pageSize"))
                options.IsPaging = true;

            return options;
        }
    }
}
