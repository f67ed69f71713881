/*
 * Runs list, details, update and delete rules for values of a dynamic business object type named
 * by the process state's bizObjType entry.
 */
namespace DynBizObj.Gui
{
  using Swaf;
  using Swaf.BizObj;
  using Swaf.Container;
  using Swaf.Security;
  using Swaf.Gui;

  public class DynBizObjInstancesBizProc : BaseBusinessProcess
  {
    public DynBizObjInstancesBizProc(ActiveBizProc procState) : base(procState) { }

    protected override void setupRuleNames()
    {
      m_getBizObjListRule    = "getDynBizObjInstances";
      m_getBizObjDetailsRule = "getDynBizObjInstance";
      m_updateBizObjRule     = "updateBizObjInstance";
      m_deleteBizObjRule     = "deleteBizObjInstance";     
    }

    /// <summary>
    /// The list rule ignores parentId and filterSort and gets only the type name, which is null if
    /// the state holds no string there.
    /// </summary>
    protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
    {
      // The list rule takes the type name the process state names as bizObjType.
      return new object[] { m_procState["bizObjType"] as string };
    }

    /// <summary>
    /// Editing needs the same privilege as managing articles.
    /// </summary>
    public override Privileges CurrentEditPrivilege
    {
      get{ return CurrentPrincipal.getPrivilege( "AppFunctions.ManageArticles" ); }
    }

    public override IBizObj createNewBizObj()
    {
      IBizObj bizObj = base.createNewBizObj();
      bizObj["id"] = new Swaf.BGuid.Guid();
      bizObj["companyId"] = ActiveCompanyId;

      string bizObjTypeName = m_procState["bizObjType"] as string;
      // Without a bizObjType name, the new value gets an id and company but no inner bizObj.
      if (null != bizObjTypeName)
      {
        IBizObj dynBizObj = App.bizObjMgr.create(bizObjTypeName);
        bizObj["bizObj"] = dynBizObj;
      }

      return bizObj;
    }

    protected override string BizObjTypeName
    {
      get { return "DynamicBizObjValue"; }
    }
  }
}
