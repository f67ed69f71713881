/*
 * Returns the raw result of the getCompanyUserGroupList rule, called with no parameters, so the
 * request's contents do not affect the response.
 */
using Articles;
using Swaf;
using Swaf.DataAccess;
using Swaf.RestServices;
using Swaf.BizRule;

namespace UserManagement
{
	public class GetCompanyUserGroupCountJsonService : ArticleBaseRestServiceHandler
	{
    public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
    {
      Swaf.IApplication app = Swaf.Application.currentApp;

      IRuleManager rmgr = app.ruleMgr;
      IResults results = rmgr.execute("getCompanyUserGroupList");

      return new RestServiceCallResponse(results.CallResults, RestServiceCallResponse.Result.success);
    }
	}
}
