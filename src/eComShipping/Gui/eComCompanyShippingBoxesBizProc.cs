using System;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Gui;
using Swaf.Security;
using Guid = Swaf.BGuid.Guid;


namespace eComShipping.Gui
{
  /// <summary>
  ///   Base implementation for Company Shipping Boxes.
  /// </summary>
  public class eComCompanyShippingBoxesBizProc : BaseBusinessProcess
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="eComCompanyShippingBoxesBizProc"/> class.
    /// </summary>
    ///
    /// <param name="procState"> State of the proc. </param>
    public eComCompanyShippingBoxesBizProc(ActiveBizProc procState)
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
      // Editing shipping boxes uses the same privilege as managing products.
      get { return CurrentPrincipal.getPrivilege("AppFunctions.ManageProducts"); }
    }

    /// <summary>
    /// The setup rule names.
    /// </summary>
    ///
    protected override void setupRuleNames()
    {
      m_getBizObjListRule = "getShippingBoxes";
      m_updateBizObjRule = "updateShippingBox";
      m_deleteBizObjRule = "deleteShippingBox";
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
      // The box list rule reads the active company itself, so no parameters are passed.
      return new object[0];
    }

    /// <summary>
    /// Gets the name of the object for the type.
    /// </summary>
    ///
    /// <value>
    /// The name of the type.
    /// </value>
    protected override string BizObjTypeName
    {
      get
      {
        return ("ShippingBox");
      }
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

    /// <summary>
    /// Gets list from biz rule results.
    /// </summary>
    ///
    /// <param name="rc"> The rc. </param>
    /// <returns>
    /// The list from biz rule results.
    /// </returns>
    protected override IBizObjList getListFromBizRuleResults(IResults rc)
    {
      IBizObjList list = base.getListFromBizRuleResults(rc);
      if (list != null)
        list.Add(createNewBizObj());
      return list;
    }
  }
}
