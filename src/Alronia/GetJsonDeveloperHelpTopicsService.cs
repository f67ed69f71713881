/*
 * Returns the list from the getDeveloperHelpTopics rule; when the rule gives no list, an empty
 * Article list is sent, so the response always carries a list.
 */
using Swaf;
using System.Web.UI;
using System.Web;
using Swaf.RestServices;
using Articles;
using Swaf.BizRule;
using Swaf.BizObj;

namespace Alronia
{
	public class GetJsonDeveloperHelpTopicsService : BaseRestServiceHandler
	{
		public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
		{
			IResults rc = App.ruleMgr.execute("getDeveloperHelpTopics");

			IBizObjList bizObjs = rc.CallResults as IBizObjList;
			if( bizObjs == null ) bizObjs = App.bizObjMgr.createList("Article");
			return new RestServiceCallResponse(bizObjs);
		}
	}

}
