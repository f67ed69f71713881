/*
 * Maps ZenneMex flows and items onto the article rules of the calling rule group. It sets the type
 * column, the base article type and the includeZenneMexOptions flag so that articles come back as
 * ZenneMex business objects. Updates and deletes run the article rule first. Only when that
 * succeeds, and only for ZenneMexItem kinds, are stored options rewritten through DA.ZenneMex
 * requests on appData. Detail templates come from the ZenneMexItemTypes factory, keyed by the
 * object's type name.
 */
using System;
using Swaf;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;
using Alronia;
using Swaf.Security;

namespace ZenneMex
{
    /// <summary>
    /// Business rules for retrieving, updating and deleting ZenneMex items,
    /// which are stored as articles together with their flow options.
    /// </summary>
    public class ZenneMexItemBizRules: BaseBizRules
    {
        /// <summary>
        /// Gets the ZenneMexItems of the specified flow
        /// </summary>
        /// <param name="app"></param>
        /// <param name="context"></param>
        /// <param name="flowId"></param>
        /// <param name="stripLeading"></param>
        /// <returns></returns>
        public IBizObjList getZenneMexItems(IApplication app, IRuleContext context,
                                        Swaf.BGuid.Guid flowId, bool stripLeading)
        {
            // Loads the flow's whole subtree in one unpaged call at idAndTitlePlus detail, with
            // the flow itself included.
            Articles.ArticleListOptions ops = new Articles.ArticleListOptions();
            ops.ParentId = flowId;
            ops.StripLeading = stripLeading;
            ops.IsPaging = false;
            ops.ResetDepth = true;

            ops.Details = DetailLevel.idAndTitlePlus;
            ops.EntireTree = true;
            ops.IncludeSelf = true;

            // alter to fit in with our bizobj
            ops.BizObjTypeCol = "type";
            ops.ObjectTreeName = "";
            ops.BaseArticleType = "ZenneMex";
            ops["includeZenneMexOptions"] = true;              
            // Runs getArticles in the same rule group and context; the as-cast returns null if the
            // result is not a list.
            IResults res = context.RuleGroup.execute(context, "getArticles", ops, null);

            IBizObjList arts = res.CallResults as IBizObjList;

            return arts;
        }

        public IBizObj getZenneMexItemDetails(IApplication app, IRuleContext context,
                                    Swaf.BGuid.Guid id, bool stripLeading)
        {
            Articles.ArticleDetailOptions ops = new Articles.ArticleDetailOptions();
            ops.ArticleId = id;
            ops.IncludeTranslations = false;
            ops.StripLeading = stripLeading;
            ops.Details = DetailLevel.fullDetails;

            // alter to fit in with our bizobj
            ops.BizObjTypeCol = "type";
            ops.BaseArticleType = "ZenneMexItem";
            ops["includeZenneMexOptions"] = true;  
            ops.IncrementCount = false;

            // Reads one item at full detail, without translations and with IncrementCount off,
            // using the same type settings as the list query.
            IResults res = context.RuleGroup.execute(context, "getArticleDetailsFromInfo",
                    ops);

            IBizObj art = res.CallResults as IBizObj;

            return art;
        }

        public void updateZenneMexItem(IApplication app, IRuleContext context, IBizObj flow)
        {
            // Before saving, an empty title is filled from uniqueTitle and an empty
            // suggestedDisplayType is filled from subMetaType; values that are already set are
            // kept.
            if (Swaf.Cmn.IsEmpty(flow.get("title"))
                    && !Swaf.Cmn.IsEmpty(flow.get("uniqueTitle")))
                    flow.put("title", flow.get("uniqueTitle"));

            if (Swaf.Cmn.IsEmpty(flow.get("suggestedDisplayType"))
                    && !Swaf.Cmn.IsEmpty(flow.get("subMetaType")))
                    flow.put("suggestedDisplayType", flow.get("subMetaType"));
                    
            IResults res = context.RuleGroup.execute(context, "updateArticle", flow);

            // get options for flow type
            if (res.ExceptionInfo == null && flow.isKindOf("ZenneMexItem"))
            {
                // Options are first deleted and then added back from the flow, so the stored set
                // matches the saved object; the int casts throw if a request returns anything
                // else.
                int val = (int)app.appData.get("DA.ZenneMex.DeleteZenneMexOptions", flow);
                val = (int)app.appData.get("DA.ZenneMex.AddZenneMexOptions", flow);
            }
        }

        public void deleteZenneMexItem(IApplication app, IRuleContext context, Swaf.BGuid.Guid id, string bizObjTypeName)
        {
            // The article is deleted first. Options are removed only if that delete succeeded and
            // the named type is a kind of ZenneMexItem, using a map that holds just the id.
            IResults res = context.RuleGroup.execute(context, "deleteArticle", id);
            IBizObjDefinition bizObjDef = app.bizObjMgr.getDefinition(bizObjTypeName);
            if (res.ExceptionInfo == null && bizObjDef.isKindOf("ZenneMexItem"))
            {
                FlexiMap input = new FlexiMap();
                input["id"] = id;
                int val = (int)app.appData.get("DA.ZenneMex.DeleteZenneMexOptions", input);
            }
        }

        public string getZenneMexItemDetailTemplate(IApplication app, IRuleContext context, IBizObj flowObj, Privileges editPriv, string parentBPIds, string pageName)
        {
            if (flowObj != null && flowObj.isKindOf("ZenneMexItem"))
            {
                // Uses the object's type name as the factory nickname. Returns null when the
                // object is not a ZenneMexItem or the factory yields no IZenneMexItemType.
                IZenneMexItemType type = App.factories["ZenneMexItemTypes"].createFromNickName(flowObj.type.Name) as IZenneMexItemType;
                if (type != null) return type.DisplayTemplate;
            }
            return null;
        }
    }
}
