using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Security;
using Swaf;
using Alronia;
using Articles;

namespace Articles.Gui
{
  /// <summary>
  /// Calculator for all active bp visuals of gui_activeBpVisuals/UserResponseManagementGroup/UserResponseManagementBizProc
  /// </summary>
  public class UserResponseManagementBizProc : BaseBusinessProcess
  {



    /// <summary>
    /// Create our root ActiveBizProc.
    /// </summary>
    public UserResponseManagementBizProc( ActiveBizProc procState )
      : base( procState )
    {

    }


    /// <summary>
    /// Setup the rule names unique to this business process.
    /// </summary>
    protected override void setupRuleNames()
    {

      // This screen lists and deletes form responses; no update rule is set, so responses are not
      // edited here.
      m_getBizObjListRule = "getUserArtFormResponses";
      m_deleteBizObjRule = "deleteUserArtFormResponse";
    }

    /// <summary>
    /// Get the article management privileges for the current principal.
    /// </summary>
    public override Privileges CurrentEditPrivilege
    {
      // Managing responses uses the same privilege as managing articles.
      get { return CurrentPrincipal.getPrivilege( "AppFunctions.ManageArticles" ); }
    }

  }
}
