using System;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Gui;
using Swaf.Security;
using Guid = Swaf.BGuid.Guid;

namespace DynBizObj.Gui
{
  /// <summary>
  ///   Base implementation for a dynamic business object type
  /// </summary>
  public class DynBizObjTypeBizProc : BaseBusinessProcess
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DynBizObjTypeBizProc"/> class.
    /// </summary>
    ///
    /// <param name="procState"> State of the proc. </param>
    public DynBizObjTypeBizProc(ActiveBizProc procState)
      : base(procState)
    {
    }

    /// <summary>
    /// Gets a value indicating the current edit privilege.
    /// </summary>
    ///
    /// <value>
    /// The edit priv.
    /// </value>
    public override Privileges CurrentEditPrivilege
    {
      // Editing dynamic object types uses the article management privilege.
      get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles"); }
    }

    protected override void setupRuleNames()
    {
      m_getBizObjListRule = "getDefinedDynBizObjs";
      m_getBizObjDetailsRule = "getDynBizObj";
      m_updateBizObjRule = "updateBizObjDefinition";
      m_deleteBizObjRule = "deleteBizObjDefinition";
    }

    /// <summary>
    /// Gets the biz object list rule parameters.
    /// </summary>
    ///
    /// <param name="parentId"> The parent id. </param>
    /// <param name="filterSort"> The filter sort. </param>
    /// <returns>
    /// The biz object list rule parameters.
    /// </returns>
    protected override object[] getBizObjListRuleParameters(object parentId, IBizObj filterSort)
    {
      // The definitions list rule takes no parameters.
      return new object[]{};
    }

    /// <summary>
    /// Creates a new biz object.
    /// </summary>
    ///
    /// <returns>
    /// The new biz object.
    /// </returns>
    public override IBizObj createNewBizObj()
    {
      IBizObj rc = base.createNewBizObj();
      rc.put("id", new Guid());
      rc.put("companyId", ActiveCompanyId);
      return rc;
    }

    protected override string BizObjTypeName
    {
      get { return ("DynamicBizObjDefinition"); }
    }
  }
}
