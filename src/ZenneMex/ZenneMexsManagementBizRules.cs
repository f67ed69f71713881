/*
 * Rules for ZenneMex articles, layered on the generic article rules. Reads build option objects
 * scoped to the "ZenneMex" base type and pass them to "getArticles" or
 * "getArticleDetailsFromInfo". Writes call "updateArticle" or "deleteArticle", then rewrite or
 * remove the option rows through data-access entries in app.appData. Two helpers return a type's
 * options display template and run a company-scoped title search capped at 25 rows.
 */
using System;
using System.Management;

using Swaf;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Security;
using Swaf.Gui;


using Alronia;
using Articles;

namespace ZenneMex
{
	public class ZenneMexsManagementBizRules : BaseBizRules
	{
		public IBizObjList getZenneMexs(IApplication app, IRuleContext context, string flowType, bool stripLeading)
		{
			ArticleListOptions opt = new ArticleListOptions();
			opt.StripLeading = stripLeading; 
			opt.ObjectTreeName = flowType;
			opt.IsPaging = true;
			opt.Details = DetailLevel.basicDetails;
			opt.EntireTree = true;
			// BizObjTypeCol, BaseArticleType and the "includeZenneMexOptions" flag match the
			// settings in getZenneMex, so list and detail reads are configured alike.
			opt.BizObjTypeCol="type";
			opt.BaseArticleType = "ZenneMex";
			opt["includeZenneMexOptions"] = true;
			// The filter is looked up in appData by name on each call; the result is null when
			// CallResults is not an IBizObjList.
			IResults r = context.RuleGroup.execute(context, "getArticles", 
				new object[2]{opt, app.appData.get("zenneMexCategoriesAndTopsFilter")});
			
			return r.CallResults as IBizObjList;
		}

		public IBizObjList getZenneMexCategories(IApplication app, IRuleContext context, string flowType)
		{
			ArticleListOptions opt = new ArticleListOptions();
			opt.ObjectTreeName = flowType;
			opt.Details = DetailLevel.basicDetails;
			// Unlike getZenneMexs, this uses no paging, type or whole-tree options, only the tree
			// name and a categories filter.
			IResults r = context.RuleGroup.execute(context, "getArticles", 
				new object[2]{opt, app.appData.get("zenneMexCategoriesFilter")});
			
			return r.CallResults as IBizObjList;
		}

		public IBizObj getZenneMex(IApplication app, IRuleContext context, Guid id, bool stripLeading)
		{
			ArticleDetailOptions opt = new ArticleDetailOptions();
			opt.ArticleId = id; 
			opt.IncludeTranslations = false;
			opt.StripLeading = stripLeading; 
			opt.Details = DetailLevel.fullDetails;
			opt.BizObjTypeCol="type";
			opt.BaseArticleType = "ZenneMex";
			opt["includeZenneMexOptions"] = true;
			opt.IncrementCount = false;
			IResults r = context.RuleGroup.execute(context, "getArticleDetailsFromInfo", 
				new object[1]{opt});
			
			return r.CallResults as IBizObj;
		}

		public void updateZenneMex(IApplication app, IRuleContext context, IBizObj flow)
		{
			// A blank title falls back to uniqueTitle and a blank suggestedDisplayType to
			// subMetaType; values already set are kept.
			if(Cmn.IsEmpty(flow.get("title")) && !Cmn.IsEmpty(flow.get("uniqueTitle")))
				flow.put("title", flow.get("uniqueTitle"));
			if(Cmn.IsEmpty(flow.get("suggestedDisplayType")) && !Cmn.IsEmpty(flow.get("subMetaType")))
				flow.put("suggestedDisplayType", flow.get("subMetaType"));

			IResults r = context.RuleGroup.execute(context, "updateArticle", new object[1]{flow});
			// Options are rewritten only when the article update raised no exception and the
			// object is an ZenneMex kind. Deleting before adding replaces the whole option set,
			// so the order matters.
			if(r.ExceptionInfo == null && flow.isKindOf("ZenneMex"))
			{
				int returnValue = (int)app.appData.get("DA.ZenneMex.DeleteZenneMexOptions", 
							flow);
				returnValue = (int)app.appData.get("DA.ZenneMex.AddZenneMexOptions", 
							flow);
			}
		}

		public void deleteZenneMex(IApplication app, IRuleContext context, Guid id, string bizObjTypeName)
		{
			IResults r = context.RuleGroup.execute(context, "deleteArticle", new object[1]{id});
			// The kind is checked against the definition for the given type name, not a loaded
			// object; the option delete below receives a map holding only the id.
			IBizObjDefinition objDef = app.bizObjMgr.getDefinition(bizObjTypeName);
			if(r.ExceptionInfo == null && objDef.isKindOf("ZenneMex"))
			{
				FlexiMap fm = new FlexiMap();
				fm["id"] = id;
				int returnValue = (int)app.appData.get("DA.ZenneMex.DeleteZenneMexOptions",
							fm);
			}
		}

		public string getZenneMexDetailTemplate(IApplication app, IRuleContext context,
			IBizObj flowObj, Privileges editPriv, string parentBPIds, string pageName)
		{
			// Returns null for a null object, for other kinds, or when the factory gives no
			// IZenneMexType for the type name.
			if(flowObj != null && flowObj.isKindOf("ZenneMex"))
			{
				IZenneMexType flowType = 
					(App.factories["ZenneMexTypes"].createFromNickName(flowObj.type.Name) as IZenneMexType);
				if(flowType != null) 
					return flowType.OptionsDisplayTemplate;
			}

			return null;
		}
		
		public IBizObjList searchCompanyArtFormsForParent(IApplication app, IRuleContext context, string bizObjType, string searchString)
		{
			FlexiMap fm = new FlexiMap();
			// The search runs within the active company and the tree named by bizObjType, with
			// leading text stripped, and is limited to 25 rows by _maxRows.
			fm.put("companyId", ActiveCompanyId);
			fm.put("suggestedDisplayType", "-Category");
			fm.put("search", searchString);
			fm.put("stripLeading", true);
			fm.put("treeName", bizObjType);
			fm.put("_maxRows", 25);
			// Null is returned when the data-access entry yields something other than an
			// IBizObjList.
			return app.appData["DA.Articles.SearchForCompanyArticleIdTitle", fm] as IBizObjList;
		}
	}
}
