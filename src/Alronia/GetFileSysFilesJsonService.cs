using Swaf;
using System.Web.UI;
using System.Web;
using Swaf.RestServices;
using Articles;
using Swaf.BizRule;
using Swaf.BizObj;

namespace Alronia
{
	/// <summary>
	/// Returns the files of the cache folder the request names as a response object built by the article base handler.
	/// </summary>
	public class GetFileSysFilesJsonService : Articles.ArticleBaseRestServiceHandler
	{
		public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
		{
			FileSysListOptions opts = this.buildOptions(req) as FileSysListOptions;

			IBizObj bizObj = Application.currentApp.bizObjMgr.create("FileSysFile");
			// The named parameters (cacheName, baseDirectory) pick the folder listed.
			updateBizObjFromReq(bizObj, req);
			IResults rc = Application.currentApp.ruleMgr.execute("getFileSysFiles", bizObj);

			IBizObjList bizObjs = rc.CallResults as IBizObjList;
			IBizObj ret = calcResponseBizObj(bizObjs);
			return new RestServiceCallResponse(ret);
		}
	}
}
