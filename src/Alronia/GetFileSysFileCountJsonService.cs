/*
 * Answers a REST call with the count of FileSysFile business objects that the getFileSysFiles rule
 * returns when run with a newly created FileSysFile object as its only argument.
 */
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
            IBizObj obj = Application.currentApp.bizObjMgr.create("FileSysFile");
            IResults results = Application.currentApp.ruleMgr.execute("getFileSysFiles", new object[] { obj });
            // A result that isn't a business object list is counted as zero.
            IBizObjList data = results.CallResults as IBizObjList;
            // The number of files in the rule result is returned as success.
            return new RestServiceCallResponse(data == null ? 0 : data.numElements, RestServiceCallResponse.Result.success);
        }
        
    }
}
