/*
 * Lists, updates and deletes MetaTag objects, and editing needs the article-management privilege;
 * no details rule is set.
 */
namespace Seo.Gui
{
  using Swaf;
  using Swaf.BizObj;
  using Swaf.Container;
  using Swaf.Security;
  using Swaf.Gui;

  public class ArticleMetaTagBizProc : BaseBusinessProcess
  {
    public ArticleMetaTagBizProc(ActiveBizProc procState) : base(procState) { }

    protected override void setupRuleNames()
    {
      m_getBizObjListRule    = "getArticleMetaTags";
      m_updateBizObjRule     = "updateArticleMetaTag";
      m_deleteBizObjRule     = "deleteArticleMetaTag";     
    }

    public override Privileges CurrentEditPrivilege
    {
      get{ return CurrentPrincipal.getPrivilege( "AppFunctions.ManageArticles" ); }
    }

    protected override string BizObjTypeName
    {
        get { return "MetaTag"; }
    }

    protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
    {
      // The update rule also receives the process state's pid value next to the tag.
      return new object[] { bizObj, m_procState["pid"] };
    }

    public override IBizObj createNewBizObj()
    {
      IBizObj bizObj = base.createNewBizObj();
      bizObj["id"] = new Swaf.BGuid.Guid();
      return bizObj;
    }

    protected override IBizObjList getListFromBizRuleResults(IResults rc)
    {
      IBizObjList beanList = base.getListFromBizRuleResults(rc);

      // When addNew is true, a blank MetaTag with a fresh id is added to the end of the loaded
      // list.
      if (Cmn.IsTrue(m_procState["addNew"]))
      {
        beanList.Add(createNewBizObj());
      }

      return beanList;
    }
  }
}
