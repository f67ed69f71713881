/*
 * Post-processing rules that add SalesForce items to results from earlier rules. Each method takes
 * the earlier result as resultValue and returns it extended. One adds a template name to a
 * comma-separated list; the other adds two fields to the company settings field map.
 */
using System.Text;
using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BGuid;

namespace SalesForce
{
    public class SalesForceTemplateDisplayBizRules
    {
        public string getSalesForceCompanySettingsTemplate(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            string newTemplateName = "SalesForce.Gui.AspNet.CompanySettingsDisplay";
            // For example, a prior value of "A" becomes
            // "A,SalesForce.Gui.AspNet.CompanySettingsDisplay"; a null or empty prior value gives
            // just the new name.
            if (resultValue != null)
                return resultValue.ToString().Length == 0 ? newTemplateName : new StringBuilder(50).Append(resultValue.ToString()).Append(",").Append(newTemplateName).ToString();
            else
                return newTemplateName;
        }

        /// <summary>
        /// Expects the earlier result to be the field list; it appends two rows to it rather than
        /// building a new list.
        /// </summary>
        public IBizObjList getSalesForceCompanySettingsDbFieldNames(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            IBizObjList companySettingsFields = resultValue as IBizObjList;

            // In each row the db, bizobj and alias names are the same, so the setting is stored
            // and read under one name.
            IBizObj bo = companySettingsFields.insertNew();
            bo["dbName"] = "salesForceUserId";
            bo["bizObjName"] = "salesForceUserId";
            bo["aliasName"] = "salesForceUserId";
            bo["dbType"] = "UniCodeVarChar";

            bo = companySettingsFields.insertNew();
            bo["dbName"] = "salesForcePassword";
            bo["bizObjName"] = "salesForcePassword";
            bo["aliasName"] = "salesForcePassword";
            bo["dbType"] = "UniCodeVarChar";

            return companySettingsFields;
        }
    }
}
