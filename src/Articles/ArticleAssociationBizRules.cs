/*
 * Links articles to outside items through named associations kept for the active company. Given an
 * association name and item id, it finds the linked article, or creates one and records the link.
 * It can also list the articles for an item and resolve a chain of unique titles, creating missing
 * articles along the way. New articles are built in createNewArticleFromTitles and saved through
 * the "updateArticle" rule. setupNewlyCreatedParentArticleForArticleAssociation then copies a
 * title, author count and link body from the associated article.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using Array = System.Array;
using Swaf;
using Swaf.BizRule;
using Alronia;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;


namespace Articles 
{
	public class ArticleAssociationBizRules : BaseBizRules
	{
		public void createArticleAssociation  
    (Swaf.IApplication app, IRuleContext context, Swaf.Container.INameAddressSupport info)
    {
      try
      {
        // A null info is ignored without error.
        if (info != null)
        {
          info.put("companyId", ActiveCompanyId);
          // An empty association name defaults to "eComProd".
          if(Cmn.IsEmpty(info.get("associationName")) ) info.put("associationName", "eComProd");
          app.appData.put("DA.Articles.AddArticleAssociation", info);          
        }
      }
      catch (Exception ex)
      {
        // Any failure is wrapped in an ArticlesException with the original as inner exception.
        throw new ArticlesException("error executing createArticleAssociation.", ex);
      }
    }

    /// <summary>
    /// Returns the first matching article when several exist. Otherwise it builds a new one with a
    /// fresh id, saves it through "updateArticle", and then stores the association.
    /// </summary>
    public IBizObj checkForAssociatedArticleCreateIfNeeded(Swaf.IApplication app, 
      IRuleContext context,
      string associationName, Guid associatedId, string newArticleTitle, string newArticleUniqueTitle, string parentArticleUniqueName
      )
    {
      FlexiMap p = new FlexiMap();
      p["companyId"] = ActiveCompanyId;
      p["associationName"] = associationName;
      p["relatedItemId"] = associatedId;
      p["details"] = DetailLevel.basicDetails;
      p["treeName"] = "Articles";

      IBizObjList list = app.appData.get("DA.Articles.GetAssociatedArticleDetails", p) as IBizObjList;
      IBizObj associatedArticle = null;
      // A null result is an error, while an empty list means the article must be created.
      if (list == null) throw new ArticlesException("Cannot properly execute dar");
      if (list.numElements == 0)
      {
        //We cannot find an article with this association - we need to create an article for it...
        associatedArticle = app.bizObjMgr.create("Article");
        associatedArticle.put("id", new Guid());
        associatedArticle.put("title", newArticleTitle);
        associatedArticle.put("uniqueTitle", newArticleUniqueTitle);
        if (parentArticleUniqueName != null)
        {
          // Reuses the same parameter map, so the parent lookup also carries the company and
          // association keys.
          p["uniqueTitle"] = parentArticleUniqueName;
          IBizObj parentArt = app.appData.get("DA.Articles.GetArticleIdByUniqueTitle", p) as IBizObj;
          associatedArticle.put("parentId", parentArt.get("id"));
        }
        IResults res = app.ruleMgr.execute(context, "updateArticle", associatedArticle);
        // The association is stored only after the article save has been requested, using the id
        // generated above.
        p["articleId"] = associatedArticle.get("id");
        app.appData.put("DA.Articles.AddArticleAssociation", p);          
      }
      else
      {
        associatedArticle = list[0];
      }
      return associatedArticle;
    }

    public IBizObjList getArticlesAssociatedWithId(Swaf.IApplication app, IRuleContext context,
      string associationName, Guid associatedId
      )
    {
      FlexiMap p = new FlexiMap();
      p["relatedItemId"] = associatedId;
      p["associationName"] = associationName;
      
      return app.appData.get("DA.Articles.GetArticlesAssociateWithIdName", p) as IBizObjList;
    }

    public Swaf.BizObj.IBizObjList getAllAssociationsToArticle(Swaf.IApplication app, IRuleContext context,
      Swaf.BGuid.Guid articleId
      )
    {

      return null;
    }

    /// <summary>
    /// The article's unique title is the association name followed directly by the id. If that
    /// title is missing and creation is allowed, the root "SysRootCore_&lt;name&gt;" is found or
    /// created at top level. A child titled "&lt;name&gt; &lt;id&gt;" is then created under it.
    /// </summary>
    public Swaf.BGuid.Guid getRootAssociatedArticleIdOld(Swaf.IApplication app, IRuleContext context,
      string associationName, Guid associatedId, bool createdIfNeeded
      )
    {
      Guid articleId = null;
      string uniqueTitle = new StringBuilder(100).Append(associationName).Append(associatedId).ToString();
      IResults res = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle",
        new object[] { uniqueTitle, null });
      articleId = res.CallResults as Guid;

      if (articleId == null && createdIfNeeded)
      {
        Guid rootArticleId = null;
        string rootUniqueTitle = new StringBuilder(100).Append("SysRootCore_").Append(associationName).ToString();
        res = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle",
          new object[] { rootUniqueTitle, null });
        rootArticleId = res.CallResults as Guid;
        if (rootArticleId == null)
        {
          IBizObj rootArticle = createNewArticleFromTitles(app, context, associationName,
            rootUniqueTitle, "Articles");
          rootArticleId = rootArticle.get("id") as Guid;
        }
        if (rootArticleId != null)
        {
          IBizObj newArticle = createNewArticleFromTitles(app, context,
            new StringBuilder(100).Append(associationName).Append(" ").Append(associatedId).ToString(),
            uniqueTitle, rootArticleId, "Articles");
          articleId = newArticle.get("id") as Guid;
        }
      }

      return articleId;
    }

    /// <summary>
    /// associationName is a comma-separated path of unique titles, searched from the last title
    /// back to the first to find the deepest existing one.
    /// </summary>
    public Swaf.BGuid.Guid getRootAssociatedArticleId(Swaf.IApplication app, IRuleContext context,
    string associationName, bool createdIfNeeded, string treeName
    )
    {
      Guid articleId = null;
      string[] associations = associationName.Split(',');
      int i;

      for (i = associations.Length - 1; i >= 0; i--)
      {
        IResults res =
         context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle",
           new object[] { associations[i], treeName });
        articleId = res.CallResults as Guid;
        if(articleId!=null)
        {
          break;
        }
      }

      // If the last title already exists, its id is returned. Otherwise, with creation off, the
      // result is null even when an ancestor was found. Example "A,B,C" with only A present: i
      // stops at 0, and B and then C are created under it, returning C's id. If none exist, i ends
      // at -1 and A is created at top level with a null parent.
      if(!(i == (associations.Length - 1)))
        if(createdIfNeeded)
        {
          i++;
          for (; i < associations.Length; i++)
          {
            IBizObj newArticle = createNewArticleFromTitles(app, context,
              associations[i],
              associations[i], articleId,
              treeName);
            articleId = newArticle.get("id") as Guid;
          }
        }
        else
        {
          articleId = null;
        }

      return articleId;
    }

    public void setupNewlyCreatedParentArticleForArticleAssociation(Swaf.IApplication app, IRuleContext context,
      object articleId, object associatedId, string associatedName)
    {
      // The same options object serves both lookups; only ArticleId changes between them.
      ArticleDetailOptions options = new ArticleDetailOptions();
      options.Details = DetailLevel.fullDetails;
      options.IncludeCounts = true;

      options.ArticleId = articleId;
      
      IBizObj newParentArt = context.RuleGroup.execute(context, "getArticleDetailsFromInfo", options).CallResults as IBizObj;
      options.ArticleId = associatedId;

      IBizObj associateObj = context.RuleGroup.execute(context, "getArticleDetailsFromInfo", options).CallResults as IBizObj;

      if (newParentArt != null && associateObj != null)
      {
        // E.g. association "Store" and associate title "Widget" give "Store - Widget".
        newParentArt.put("title", string.Format("{0} - {1}", associatedName, associateObj.get("title")));
        newParentArt.put("counts.author", associateObj.get("counts.author"));
        newParentArt.put("body", app.resMgr.resolve(@"<a href='$Cascade($readMoreJump$,$CmpSetting(sitePath)$/articles/$uniqueId$.aspx)$'>Navigate to ""$baseTitle$""",
          new Swaf.Container.NameAddressSupportDictionaryWrapper(associateObj)));

        // The flag is set on the shared context before the update so the "updateArticle" rule sees
        // it.
        context.put("doingArticleRestore", true);
        context.RuleGroup.execute(context, "updateArticle", newParentArt);
      }
      
    }

    protected virtual IBizObj createNewArticleFromTitles(Swaf.IApplication app, IRuleContext context,
      string baseTitle, string uniqueTitle, string treeName)
    {
      // Creates a top-level article, since the parent is null.
      return createNewArticleFromTitles(app, context, baseTitle, uniqueTitle, null, treeName);
    }

    protected virtual IBizObj createNewArticleFromTitles(Swaf.IApplication app, IRuleContext context,
      string baseTitle, string uniqueTitle, Guid parentId, string treeName)
    {
      // Uses the App property and a context-less rule call rather than the app and context
      // arguments. It returns the in-memory object with its generated id, whatever the save
      // result.
      IBizObj newArt = App.bizObjMgr.create("Article");
      newArt.put("parentId", parentId);
      newArt.put("id", new Guid());
      newArt.put("title", baseTitle);
      newArt.put("uniqueTitle", uniqueTitle);
      newArt.put("treeName", treeName);
      IResults res = App.ruleMgr.execute("updateArticle", newArt);
      return newArt;
    }

    public void addAssociationToArticle(Swaf.IApplication app, IRuleContext context,
      string associationName, Swaf.BGuid.Guid associatedId, Swaf.BGuid.Guid articleId)
    {
      FlexiMap p = new FlexiMap();
      p["articleId"] = articleId;
      p["relatedItemId"] = associatedId;
      p["associationName"] = associationName;
      app.appData.put("DA.ArticlesAdmin.InsertAssociationToArticle", p);
    }

    public void removeAssociationToArticle(Swaf.IApplication app, IRuleContext context,
      string associationName, Swaf.BGuid.Guid associatedId, Swaf.BGuid.Guid articleId)
    {
    
    }

    public void removeAllAssociationsToArticle(Swaf.IApplication app, IRuleContext context,
      Swaf.BGuid.Guid articleId)
    {

    }
  }
}
