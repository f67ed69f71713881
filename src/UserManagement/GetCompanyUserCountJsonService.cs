/*
 * Returns the raw result of the getCompanyUserList rule for one company. The company comes from
 * the request's list options when they carry a CompanyId, and otherwise from the active company.
 */
using System;
using Articles;
using Swaf;
using Swaf.DataAccess;
using Swaf.RestServices;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;
using Guid = Swaf.BGuid.Guid;

namespace UserManagement
{
  public class GetCompanyUserCountJsonService : ArticleBaseRestServiceHandler
  {
    public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
    {
      ArticleListOptions options = this.buildOptions(req);

      Guid cmpyId = ActiveCompanyId;

      if (options != null && options.CompanyId != null)
        cmpyId = options.CompanyId;

      Swaf.IApplication app = Swaf.Application.currentApp;
      IRuleManager rmgr = app.ruleMgr;
      IResults results = rmgr.execute("getCompanyUserList", cmpyId, null);

      // Unlike GetCompanyUsersJsonService, the rule result goes back unwrapped, without
      // calcResponseBizObj.
      return new RestServiceCallResponse(results.CallResults, RestServiceCallResponse.Result.success);
    }
  }
}
