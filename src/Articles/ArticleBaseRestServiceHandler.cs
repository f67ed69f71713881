using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BizObj;
using Swaf.RestServices;

namespace Articles
{
	/// <summary>
	/// Base RestServiceHandler for services answering with lists built like article lists:
	/// builds the list options from the request and wraps the list for the response.
	/// </summary>
	public abstract class ArticleBaseRestServiceHandler : BaseRestServiceHandler
	{
		/// <summary>The url of the site the resources come from</summary>
		protected string ResourceUrl {
			get { return App.resMgr.resolve ("$PrimarySiteUrl$"); }
		}

		/// <summary>
		/// The first listed parameter is the parent of the list; each named parameter sets the
		/// option of that name, and a value that does not fit the option is skipped.
		/// </summary>
		protected virtual ArticleListOptions buildOptions (RestServiceCallRequest req)
		{
			ArticleListOptions options = new ArticleListOptions ();
			if (req.ListedParams.Count > 0)
				options.ParentId = req.ListedParams [0];

			options.Details = DetailLevel.idAndTitlePlus;
			foreach (string key in req.NamedParams.Keys)
				Cmn.callPropertySet (options, key, req.NamedParams [key], true, false);

			if (req.NamedParams.ContainsKey ("pageSize"))
				options.IsPaging = true;

			return options;
		}

		/// <summary>
		/// The response object: the site url, the number of objects, their type and the objects.
		/// </summary>
		protected IBizObj calcResponseBizObj (IBizObjList list)
		{
			IBizObj rsp = App.bizObjMgr.create ("RestServiceListResponse");
			rsp.put ("resourceUrl", ResourceUrl);
			rsp.put ("total", list == null ? 0 : list.numElements);
			if (list != null)
				rsp.put ("bizObjType", list.objectType.Name);
			rsp.put ("bizObjs", list);
			return rsp;
		}

		/// <summary>
		/// Puts the named parameters into the fields of the same name; "id" names the object
		/// itself and is not copied.
		/// </summary>
		protected void updateBizObjFromReq (IBizObj bizObj, RestServiceCallRequest req)
		{
			foreach (KeyValuePair<string, string> p in req.NamedParams)
				if (p.Key != "id" && bizObj.canUseField (p.Key))
					bizObj.putValidated (p.Key, p.Value);
		}
	}
}
