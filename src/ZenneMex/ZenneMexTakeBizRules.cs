/*
 * Business rules for taking a flow: listing a flow's items, loading one item's details, and
 * reading, saving and looking up a user's take records. Item queries are delegated to the article
 * rules with option objects, while take records go through named data-access calls on application
 * data with a key map. A take gets its start time on first save and an end time when marked
 * complete.
 */
using System;
using Swaf;
using Swaf.Logging;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;

namespace ZenneMex
{
    public class ZenneMexTakeBizRules : Alronia.BaseBizRules
    {
        /// <summary>
        /// Pairs the fetched item list with the position of the current item in it.
        /// </summary>
        public class TakeListResults
        {
            public IBizObjList Items;
            /// <summary>
            /// Stays -1 unless a current index is supplied.
            /// </summary>
            public int CurrentIndex = -1;

            public TakeListResults(IBizObjList items, int currentIndex) {
                Items = items;
                CurrentIndex = currentIndex;
            }
        }


        /// <summary>
        /// Fetches the whole tree under the flow, including the flow node itself, with full details
        /// and paging, typing each row from its "type" column.
        /// </summary>
        public TakeListResults getZenneMexItemsForTake(IApplication app, IRuleContext context, Guid flowId, Guid currentId) {
            Articles.ArticleListOptions options = new Articles.ArticleListOptions();
            options.ParentId = flowId;
            options.IsPaging = true;
            options.Details = DetailLevel.fullDetails;
            options.EntireTree = true;
            options.IncludeSelf = true;
            options.BizObjTypeCol = "type";
            options.ObjectTreeName = "";
            options["includeZenneMexOptions"] = true;
            options.CurrentItemId = currentId;
            // The index search is requested only when a current item id is given; otherwise the
            // returned index is whatever the article rule leaves in the options.
            options.FindCurrentItemIndex = (currentId != null);
            // The options object itself is passed so the index the rule writes into it can be read
            // back below.
            IResults rc = context.RuleGroup.execute(context, "getArticles", options, null);
            // options.CurrentItemIndex is now set
            IBizObjList objList = rc.CallResults as IBizObjList;
            return new TakeListResults(objList, options.CurrentItemIndex);
        }


        /// <summary>
        /// Loads full details of one item typed from "ZenneMex", without translations and without
        /// incrementing its view count; takeId is not used.
        /// </summary>
        public IBizObj getZenneMexItemDetailsForUserTake(IApplication app, IRuleContext context, Guid id, Guid takeId) {
            Articles.ArticleDetailOptions opts = new Articles.ArticleDetailOptions();
            opts.ArticleId = id;
            opts.IncludeTranslations = false;
            opts.StripLeading = true;
            opts.Details = DetailLevel.fullDetails;
            opts.BizObjTypeCol = "type";
            opts.BaseArticleType = "ZenneMex";
            opts["includeZenneMexOptions"] = true;
            opts.IncrementCount = false;
            IResults rc = context.RuleGroup.execute(context, "getArticleDetailsFromInfo", opts);
            return rc.CallResults as IBizObj;
        }


        public IBizObjList getZenneMexTakes(IApplication app, IRuleContext context) {
            return null;
        }


        /// <summary>
        /// Looks up one take record by its id; a non-object result comes back as null.
        /// </summary>
        public IBizObj getZenneMexUserTake(IApplication app, IRuleContext context, Guid takeId) {
            FlexiMap qp = new FlexiMap();
            qp["id"] = takeId;
            return app.appData.get("DA.ZenneMex.GetFlowUserTake", qp) as IBizObj;
        }


        /// <summary>
        /// Finds the take for this user and flow that has not been completed.
        /// </summary>
        public IBizObj getUncompletedZenneMexUserTake(IApplication app, IRuleContext context, Guid userId, Guid flowId) {
            FlexiMap qp = new FlexiMap();
            qp["userId"] = userId;
            qp["flowId"] = flowId;
            return app.appData.get("DA.ZenneMex.GetUncompleteFlowUserTakeFromUserIdFlowId.xml", qp) as IBizObj;
        }


        /// <summary>
        /// New takes get a start time; completion sets the end time in the same call, so a take
        /// saved once as new and complete gets both.
        /// </summary>
        public void updateZenneMexUserTake(IApplication app, IRuleContext context, IBizObj flowTake, bool isComplete) {
            if (flowTake.isNew)
                flowTake.put("startTime", DateTime.UtcNow);
            if (isComplete)
                flowTake.put("endTime", DateTime.UtcNow);
            int rc = 0;
            // New records are inserted, existing ones updated, chosen by the object's isNew flag.
            if (flowTake.isNew)
                rc = (int)app.appData.get("DA.ZenneMex.AddFlowUserTake", flowTake);
            else
                rc = (int)app.appData.get("DA.ZenneMex.UpdateFlowUserTake", flowTake);
        }


        public Guid getArtFormIdFromFlowTakeAndQuestionIds(IApplication app, IRuleContext context, Guid flowTakeId, Guid questionId) {
            FlexiMap qp = new FlexiMap();
            qp["flowTakeId"] = flowTakeId;
            qp["questionId"] = questionId;
            IBizObj bizObj = app.appData.get("DA.ZenneMex.GetArtFormIdFromFlowTakeAndQuestionIds", qp) as IBizObj;
            // Returns null when no form record matches the take and question pair.
            return (bizObj == null) ? null : (Guid)bizObj.get("id");
        }


        public void deleteZenneMexTake(IApplication app, IRuleContext context, Guid flowTakeId) {

        }
    }
}
