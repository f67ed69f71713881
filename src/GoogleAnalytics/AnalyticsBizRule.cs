/*
 * Rule extensions that add Google Analytics to company settings: one appends its display control
 * to the settings template list, the other adds a database field mapping for the analytics code.
 */
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;

namespace GoogleAnalytics
{
    public class AnalyticsBizRule : BaseBizRule 
    {
        public string getAnalyticsCompanySettingsTemplate(
            Swaf.IApplication app,
            IRuleContext context,
            object resultValue,
            object[] inputParams
            )
        {
            // Appends one more comma-separated entry, so "X" becomes
            // "X,GoogleAnalytics.Gui.AspNet.GoogleAnalyticsDisplay".
            return resultValue.ToString() +
            ",GoogleAnalytics.Gui.AspNet.GoogleAnalyticsDisplay";
        }

        public IBizObjList getAnalyticsCompanySettingsDbFields(
            Swaf.IApplication app,
            IRuleContext context,
            object resultValue,
            object[] inputParams)
        {
            IBizObjList bizObjList = resultValue as IBizObjList;

            // Adds a row mapping the googleAnalyticsCode column to the analyticsCode property as a
            // Unicode varchar; the list is changed in place and then returned.
            IBizObj settingsField =  bizObjList.insertNew();
            settingsField.put("dbName", "googleAnalyticsCode");
            settingsField.put("bizObjName", "analyticsCode");
            settingsField.put("aliasName", "analyticsCode");
            settingsField.put("dbType", "UniCodeVarChar");

            return bizObjList;
        }
    }
}
