using System;
using System.Text.RegularExpressions;
using Swaf;
using System.Web.UI;
using System.Web;
using Swaf.RestServices;
using Articles;
using Swaf.BizRule;

namespace Alronia
{
	public class GetJsonDeveloperHelpTopicService : BaseRestServiceHandler
	{
		protected static Regex s_comment = new Regex(@"/\*\*.*?\*/", RegexOptions.Singleline);

		public override RestServiceCallResponse getResponse(RestServiceCallRequest req)
		{
			string topic = req.ListedParams[0];
			// Two parameters are joined with a dot, so "a","b" gives "a.b"; one parameter has its
			// dashes turned into dots, so "a-b" also gives "a.b".
			if( req.ListedParams.Count > 1 ) topic = topic + "." + req.ListedParams[1];
			else topic = topic.Replace('-', '.');
			IResults rc = App.ruleMgr.execute("getDeveloperHelpTopic", topic);

			string results = rc.CallResults as string;
			if( results == null ) results = "";

			string ret = s_comment.Replace(results, "");
			return new RestServiceCallResponse(ret) { IsJsonString = true };
		}

	}

}
