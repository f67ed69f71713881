/*
 * Chooses the names of display templates for membership limits, user limits, company settings and
 * backup/restore options. Each method returns a template name string; the backup/restore one
 * appends its template to a value passed in, as a comma-separated list.
 */
using Alronia;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.Security;

namespace UserManagement
{
	public class UserManagementTemplateBizRules : BaseBizRules
	{
    public string getLimitsDisplayTemplate(IApplication app, IRuleContext context, IBizObj bizobj, Privileges editPriv, string parentBPIds, string pageName)
    {
      // A non-null bizobj gets the editable limits display; null gets the read-only one.
      if (bizobj != null)
      {
        return "UserManagement.Gui.AspNet.MembershipLimitsRWDisplay";
      }
      else
        return "UserManagement.Gui.AspNet.MembershipLimitsRODisplay";
    }

    public string getUserLimitsDisplayTemplate(IApplication app, IRuleContext context, IBizObj bizobj, Privileges editPriv, string parentBPIds, string pageName)
    {
      // An empty name is returned for every call.
      return "";
    }


    public string getCompanySettingsDisplayTemplate(IApplication app, Swaf.BizRule.IRuleContext context, IBizObj bizObj, Privileges editPriv, string parentBPIds, string pageName)
    {
      // Only a company without a parent gets the editable settings display; child companies get
      // the read-only one.
      if (ActiveCompany["parentId"] == null)
        return "UserManagement.Gui.AspNet.BasicCompanySettingsDisplay";
      else
        return "UserManagement.Gui.AspNet.BasicCompanySettingsRODisplay";
    }


    public object getCompanyUsersBackupRestoreTemplate(IApplication app, Swaf.BizRule.IRuleContext context, object resultValue, object[] inputParams) 
    {
      string newVal = "UserManagement.Gui.AspNet.BaseDeploymentOptions";

      // Null or empty input yields only the new template; otherwise it is appended, e.g. "A"
      // becomes "A,UserManagement.Gui.AspNet.BaseDeploymentOptions".
      if (resultValue != null)
        if (resultValue.ToString().Length == 0)
          return newVal;
        else
          return new System.Text.StringBuilder(50).Append(resultValue.ToString()).Append(",").Append(newVal).ToString();
      else
        return newVal;
    }

	}
}
