using System;
using Swaf;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.RestServices;
using Swaf.Security;
using Swaf.Gui;
using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace Articles
{
	/// <summary>
	/// RestService for getting an article and it's translations
	/// </summary>
	public class ArticleRestServiceHandler : ArticleBaseRestServiceHandler
	{
		public override RestServiceCallResponse getResponse (RestServiceCallRequest req)
		{
			try {

				string articleId;
				// The id may come as a named "id" parameter or as the first listed parameter; if
				// neither is given it stays null.
				if (!req.NamedParams.TryGetValue ("id", out articleId)) {
					if (req.ListedParams.Count > 0)
						articleId = req.ListedParams [0];
				}

				string treeName;
				// Defaults used when the parameter is absent: tree "Articles", detail level
				// "fullDetails", type "Article".
				if (!req.NamedParams.TryGetValue("treeName", out treeName))
					treeName = "Articles";

				string withTrans;
				req.NamedParams.TryGetValue ("withTrans", out withTrans);

				string details;
				if (!req.NamedParams.TryGetValue ("details", out details))
					details = "fullDetails";
				
				string incrementCount;
				req.NamedParams.TryGetValue ("incrementCount", out incrementCount);

				string stripLeading;
				req.NamedParams.TryGetValue ("stripLeading", out stripLeading);
				
				string bizObjType;
				if (!req.NamedParams.TryGetValue ("bizObjType", out bizObjType))
					bizObjType = "Article";
				
				// Enum.Parse throws on a details value that is not a DetailLevel name; absent
				// flags read as false through Cmn.IsTrue.
				IResults results = App.ruleMgr.execute ("getArticleDetail", articleId, treeName, Cmn.IsTrue (withTrans), (DetailLevel)Enum.Parse (typeof (DetailLevel), details), Cmn.IsTrue (incrementCount), Cmn.IsTrue (stripLeading), bizObjType);
				IBizObj articleObj = results.CallResults as IBizObj;
				if (articleObj == null)
					return new RestServiceCallResponse (articleObj, RestServiceCallResponse.Result.generalFailure);

				// The rule returned an article at this point.
				articleObj ["resourceUrl"] = ResourceUrl;

				return new RestServiceCallResponse (articleObj, RestServiceCallResponse.Result.success);

			} catch (Exception e) {
				throw e;
			}
		} //method getResponse
	} //class ArticleRestServiceHandler

	//////////////////////////////////////////////////////////////////////
	//
	//
	/// <summary>
	/// RestServiceHandler for updating an Article
	/// Assumes the request is using nameParams
	/// </summary>
	public class ArticleUpdateRestServiceHandler : ArticleBaseRestServiceHandler
	{
		public override RestServiceCallResponse getResponse (RestServiceCallRequest req)
		{
			IBizObj articleBizObj = null;
			// The indexer throws when "id" is missing, so this handler needs a named id.
			string id = req.NamedParams ["id"];
			string treeName = "Articles";
			if (req.NamedParams.ContainsKey ("treeName"))
				treeName = req.NamedParams ["treeName"];
			
			// The id may be a Guid or a unique title; a title is resolved to an id within the
			// tree.
			Guid artIdGuid = Guid.TryParse (id);
			if (artIdGuid == null)
				artIdGuid = App.ruleMgr.execute ("getArticleIdFromUniqueTitle", id, treeName).CallResults as Guid;
			if (artIdGuid != null)
				articleBizObj = App.ruleMgr.execute ("getArticleDetail", artIdGuid, treeName, false, DetailLevel.basicDetails, false, false, "Article").CallResults as IBizObj;
			
			// When no article is found, one is created using the given id as its unique id, so an
			// update can also add a new article.
			if (articleBizObj == null)
				articleBizObj = App.ruleMgr.execute ("createArticleFromUniqueId", treeName, "", id, "MainContent").CallResults as IBizObj;
			
			  RestServiceCallResponse.Result result = RestServiceCallResponse.Result.generalFailure;
			if (articleBizObj != null) {
				updateBizObjFromReq (articleBizObj, req);

				IResults results = App.ruleMgr.execute ("updateArticle", articleBizObj);
				// Success depends only on the update rule raising no exception.
				result = results.ExceptionInfo == null ? RestServiceCallResponse.Result.success : RestServiceCallResponse.Result.generalFailure;
			}
		  return new RestServiceCallResponse (articleBizObj, result);
	  }
	}

	//////////////////////////////////////////////////////////////////////
	//
	//
	/// <summary>
	/// Base RestServiceHandler class for getting Articles
	/// Assumes the request is using nameParams
	/// </summary>
	public class ArticlesRestServiceHandler : ArticleBaseRestServiceHandler
	{
		public override RestServiceCallResponse getResponse (RestServiceCallRequest req)
		{
			ArticleListOptions options = buildOptions (req);

			//get options from the url
			try {
				// A details value in the request overrides the detail level set by buildOptions;
				// an invalid name throws.
				if (req.NamedParams.ContainsKey ("details"))
					options.Details = (DetailLevel)Enum.Parse (typeof (DetailLevel), req.NamedParams ["details"]);
				
				IResults results = App.ruleMgr.execute ("getArticles", options, null);
				IBizObjList cats = results.CallResults as IBizObjList;

				IBizObj returnObj = calcResponseBizObj (cats);
				return new RestServiceCallResponse (returnObj, RestServiceCallResponse.Result.success);

			} catch (Exception e) {
				throw e;
			}
		} //method getResponse
	} //class ArticlesRestServiceHandler


	//////////////////////////////////////////////////////////////////////
	//
	//
	/// <summary>
	/// Base RestServiceHandler class for getting the number of Articles returned by
	/// a query.
	/// Assumes the request is using nameParams
	/// </summary>
	public class ArticlesCountRestServiceHandler : ArticleBaseRestServiceHandler
	{
		public override RestServiceCallResponse getResponse (RestServiceCallRequest req)
		{
			ArticleListOptions options = buildOptions (req);

			// The result of the count rule is returned as is, with no check.
			IResults results = App.ruleMgr.execute ("getArticleCount", options, null);
			return new RestServiceCallResponse (results.CallResults, RestServiceCallResponse.Result.success);
		} //method getResponse
	} //class ArticlesCountRestServiceHandler

	//////////////////////////////////////////////////////////////////////
	//
	//
	/// <summary>
	/// Options for retrieving the details of an article
	/// </summary>
	public class ArticleDetailOptions : FlexiMap
	{
		/// <summary>Get/Set the article id to retrieve</summary>
		public object ArticleId {
			set { put ("articleId", value); }
			get { return get ("articleId"); }
		}

		/// <summary>Get/Set the company id to retrieve articles for</summary>
		public Guid CompanyId {
			set { put ("companyId", value); }
			get { return (Guid)get ("companyId"); }
		}

		/// <summary>Get/Set the object tree name</summary>
		public string ObjectTreeName {
			set { put ("objectTreeName", value); }
			get { return (string)get ("objectTreeName"); }
		}

		/// <summary>Get/Set the biz object type to return</summary>
		public string BizObjType {
			set { put ("BizObjType", value); }
			get { return (string)get ("BizObjType"); }
		}
		/// <summary>Get/Set the biz object collection type to return</summary>
		public string BizObjTypeCol {
			set { put ("BizObjTypeCol", value); }
			get { return (string)get ("BizObjTypeCol"); }
		}

		/// <summary>Get/Set the base article type</summary>
		public string BaseArticleType {
			set { put ("baseArticleType", value); }
			get { return (string)get ("baseArticleType"); }
		}
		/// <summary>Get/Set the level of detail</summary>
		public DetailLevel Details {
			set { put ("details", value); }
			get { return (DetailLevel)get ("details"); }
		}
		/// <summary>Get/Set the flag to include article translations</summary>
		public bool IncludeTranslations {
			set { put ("includeTranslations", value); }
			get { return Cmn.IsTrue (get ("includeTranslations")); }
		}
		/// <summary>Get/Set the flag to include the author contact details</summary>
		public bool IncludeAuthorContactDetail {
			set { put ("includeAuthorContactDetail", value); }
			get { return Cmn.IsTrue (get ("includeAuthorContactDetail")); }
		}
		/// <summary>Get/Set the flag to include the article counts</summary>
		public bool IncludeCounts {
			set { put ("includeCounts", value); }
			get { return Cmn.IsTrue (get ("includeCounts")); }
		}
		/// <summary>Get/Set the flag to indicate if the cache name(s) in the article summary have leading directories stripped out or not</summary>
		public bool StripLeading {
			// Unlike the other flags, this one defaults to true: only an explicit false value
			// turns it off.
			set { put ("stripLeading", value); }
			get { return !Cmn.IsFalse (get ("stripLeading")); }
		}
		/// <summary>Get/Set the cache name to store attachments and thumbnails in</summary>
		public string DefaultMediaCacheName {
			set { put ("defaultCacheName", value); }
			get { return (string)get ("defaultCacheName"); }
		}
		/// <summary>Get/Set the flag to indicate if the count should be updated</summary>
		public bool IncrementCount {
			set { put ("incrementCount", value); }
			get { return Cmn.IsTrue (get ("incrementCount")); }
		}
		/// <summary>Get/Set the flag to include article categories</summary>
		public bool IncludeCategories {
			set { put ("includeCategories", value); }
			get { return Cmn.IsTrue (get ("includeCategories")); }
		}
	} //class ArticleDetailOptions
}//namespace Articles
