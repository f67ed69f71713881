/*
 * Provides web-site managed-service details in which each rule name and the display template are
 * returned as null.
 */
using Swaf;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Security;
using Alronia;

namespace ManagedServices
{
  public class WebSiteManagedServiceDetails : IManagedServiceDetails
  {
    #region IManagedServiceDetails Members

    public string GetDetailsBizRule
    {
      get
      {
        return null;
      }
    }

    public string UpdateBizRule
    {
      get
      {
        return null;
      }
    }

    public string DeleteBizRule
    {
      get
      {
        return null;
      }
    }

    public string DetailsDisplayTemplate
    {
      get
      {
        return null;
      }
    }

    #endregion
  }
}
