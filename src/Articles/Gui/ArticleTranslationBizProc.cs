/*
 * Extends article management so edits are saved through "updateArticleTranslation", passing the
 * locale id held in process state alongside the article. It adds a "SwitchTranslation" action that
 * shows the data again, loading it all if needed, and the action is enabled only when the user can
 * edit. Edit rights come from the "AppFunctions.ManageArticles" privilege.
 */
using System;
using Swaf;
using Swaf.Gui;
using Swaf.BizObj;
using Swaf.Security;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizRule;


namespace Articles.Gui
{
  /// <summary>
  /// Business process for editing article translations.
  /// </summary>
  public class ArticleTranslationBizProc : ArticleManagementBizProc
  {
    #region constructor:
    /// <param name="activeBP">The ActiveBizProc instance for the business process</param>
    public ArticleTranslationBizProc(ActiveBizProc activeBP)
      : base(activeBP)
    {
    }
    #endregion

    protected void switchTranslationMode()
    {
      showData(ForceLevel.mustShowGetAllDataIfNeeded);
    }

    protected override void setupRuleNames()
    {
      base.setupRuleNames();
      // Set after the base setup so this rule name replaces the inherited update rule.
      m_updateBizObjRule = "updateArticleTranslation";
    }

    protected override object[] getUpdateBizRuleParameters(IBizObj bizObj)
    {
      object locId = m_procState.get("locId");
      // A locId that is not a Guid is passed as null.
      return new object[] { bizObj, locId as Swaf.BGuid.Guid };
    }

    protected override void setupActions()
    {
      base.setupActions();

      Actions.addAction(new GenericAction("SwitchTranslation", false, new ActionTrigger(switchTranslationMode), this));
    }

    public override void updateActionState()
    {
      base.updateActionState();

      ((GenericAction)Actions["SwitchTranslation"]).Availability =
        CanEdit ? ActionAvailability.enabled : ActionAvailability.none;
    }

    public override Privileges CurrentEditPrivilege
    {
      get
      {
        return CurrentPrincipal.getPrivilege("AppFunctions.ManageArticles");
      }
    }
  }
}
