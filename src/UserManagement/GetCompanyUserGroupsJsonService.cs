/*
 * Runs the getCompanyUserGroupList rule with no parameters and passes the resulting list through
 * calcResponseBizObj to build the response object.
 */
using Articles;
using Swaf;
using Swaf.DataAccess;
using Swaf.RestServices;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Security;


namespace UserManagement
{
	public class GetCompanyUserGroupsJsonService : ArticleBaseRestServiceHandler
	{
    public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
    {
      ArticleListOptions options = this.buildOptions(req);

      Swaf.IApplication app = Swaf.Application.currentApp;

      IRuleManager rmgr = app.ruleMgr;
      IResults results = rmgr.execute("getCompanyUserGroupList");
      
      // The as-cast gives null when the rule result is not an IBizObjList.
      IBizObjList gl = results.CallResults as IBizObjList;
      IBizObj responseObj = calcResponseBizObj(gl);
      return new RestServiceCallResponse(responseObj, RestServiceCallResponse.Result.success);
    }
   
  }
}
