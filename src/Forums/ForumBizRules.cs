/*
 * Forum business rules that build FlexiMap criteria and pass them to other rules through
 * context.RuleGroup.execute, or read lists from app.appData. Two methods fetch part of the "Forum"
 * article tree through getArticles: one to fill a parent list headed by a root entry, one to run
 * translateArticle on every article in a thread. Another method builds one DynamicAppFunction per
 * article meta type. The last recalculates Forum tree counts, then rebuilds reader-comment
 * associations from article titles.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace Forums
{
	public class ForumBizRules : BaseBizRules
	{
		/// <summary>
		/// Returns null when getArticles yields no IBizObjList; otherwise the entry cached under
		/// "ArticleParentDropDown-Root" is inserted at index 0 so it heads the list.
		/// </summary>
		public IBizObjList getAllCompanyForumSetGroupsForParent(IApplication app, IRuleContext context)
		{
			// Call the actual DA to get articles
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("objectTreeName", "Forum");
			// The depth window 0 to 1 and entireTree go to getArticles unchanged, so how deep the
			// list reaches is decided by that rule.
			searchCriteria.put("startDepth", 0);
			searchCriteria.put("endDepth", 1);
			searchCriteria.put("entireTree", true);
			searchCriteria.put("listDetailLevel", DetailLevel.basicDetails);

			IResults results = context.RuleGroup.execute(context, "getArticles", searchCriteria, null);
			IBizObjList retVal = results.CallResults as IBizObjList;
			if (retVal != null) retVal.Insert(0, (IBizObj)app.appData["ArticleParentDropDown-Root"]);		// add root
			return retVal;
		}

		/// <summary>
		/// specifierId is not read; the result depends only on the "ArticleMetaTypes" list in
		/// appData, and is an empty list when that entry is missing.
		/// </summary>
		public IBizObjList getUserCommentAppFunctions(IApplication app, IRuleContext context, string specifierId)
		{
			try
			{
				IBizObjList retVal = app.bizObjMgr.createList("DynamicAppFunction");
						// we'll create a new DynamicAppFunction for each ArticleMetaType
				IBizObjList metaTypeList = app.appData["ArticleMetaTypes"] as IBizObjList;
				if (metaTypeList != null) {
					foreach (IBizObj obj in metaTypeList) {
						// string.CompareTo returns 0 on equality, so meta types whose id is
						// exactly "Forum" or "Comment" get no entry.
						if ("Forum".CompareTo(obj["id"]) != 0  &&
							"Comment".CompareTo(obj["id"]) != 0) {
							IBizObj dynAppFunc = retVal.insertNew();
							// A meta type with id "Blog" and name "Blogs" yields id
							// "Article/BlogUserComment" and description "User comments for Blogs".
							dynAppFunc["id"] = new StringBuilder(100).Append("Article/").Append(obj["id"]).Append("UserComment").ToString();
							dynAppFunc["description"] = new StringBuilder(100).Append("User comments for ").Append(obj["name"]).ToString();
							dynAppFunc["specifierId"] = "UserCommentAppFunction";
						}
					}
				}
				return retVal;
			}
			catch(Exception e)
			{
				// Any failure in building the list is rethrown wrapped in a BaseException, with
				// the original as inner exception.
				throw new BaseException("Error executing getArticleGroupAppFunctions bizRule.", e);
			}
		}

		public void translateForumThread(IApplication app, IRuleContext context, Guid threadId)
		{
			// Call the actual DA to get articles
			FlexiMap searchCriteria = new FlexiMap();
			searchCriteria.put("objectTreeName", "Forum");
			searchCriteria.put("parentId", threadId);
			// includeSelf makes the thread's own article part of the result, so it is translated
			// along with its descendants; idOnly suffices because only "id" is read below.
			searchCriteria.put("includeSelf", true);
			searchCriteria.put("entireTree", true);
			searchCriteria.put("listDetailLevel", DetailLevel.idOnly);

			IResults results = context.RuleGroup.execute(context, "getArticles", searchCriteria, null);
			IBizObjList retVal = results.CallResults as IBizObjList;
			if (retVal != null) {
				foreach (IBizObj article in retVal) {
					// Each article is translated by its own rule call, and the results are not
					// checked.
					context.RuleGroup.execute(context, "translateArticle", article["id"], null);
				}
			}
		}

		public void cleanupReaderComments(IApplication app, IRuleContext context)
		{
			// Node counts for the Forum tree are recalculated first, before the associations are
			// rebuilt.
			context.RuleGroup.execute(context, "recalculateTreeNodeCounts", "Forum");
			IBizObjList articleList = app.appData["DA.Forum.GetBadReaderCommentArticles", new FlexiMap()] as IBizObjList;
			if (articleList != null) {
				foreach (IBizObj article in articleList) {
					// we need to parse out the real parent id from title.
					Regex errorFinder = new Regex(@"^Reader Comments(.*)");
					Match me = errorFinder.Match((String)article["title"]);
					if (me.Success) {   // weird, but we'll do best and destroy old relationship, then put it back properly
						// The captured text goes straight to the Guid string constructor, so a
						// title with anything else after the prefix stops the loop with whatever
						// that constructor throws.
						Guid relationParentId = new Guid(me.Groups[1].Value);
						Guid childId = (Guid)article["id"];
						context.RuleGroup.execute(context, "setupNewlyCreatedParentArticleForArticleAssociation",
												childId, relationParentId, "Reader Comments");
					}
				}
			}
		}
	}
}
