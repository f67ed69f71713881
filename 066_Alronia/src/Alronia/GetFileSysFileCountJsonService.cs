using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.RestServices;

namespace Alronia
{
    public class GetFileSysFileCountJsonService : IRestServiceHandler
    {
        public RestServiceCallResponse getResponse(RestServiceCallRequest req)
        {
            // An empty FileSysFile is passed as the criteria, so no filter values are set.
            IBizObj obj = Application.currentApp.bizObjMgr.create("FileSysFile");
            IResults results = Application.currentApp.ruleMgr.execute("getFileSysFiles", new object[] { obj });
            IBizObjList data = results.CallResults as IBizObjList;
            // The raw rule result is returned as success, whatever its type.
            return new RestServiceCallResponse(results.CallResults, RestServiceCallResponse.Result.SUCCESS);
        }
        
    }
}
