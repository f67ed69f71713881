/*
 * Extends the localization settings that other rules produce: some methods append GUI template
 * names to a comma-separated list, one adds column mappings to a field list, one queues changed
 * user settings into app data, and two fill the current user's time-zone details in place. Each
 * method receives an earlier result together with the call's input parameters, and returns either
 * that result unchanged or an amended copy. The two getUserLocalizationSettings variants read the
 * current user's "settings" object and write the resolved zone's id, name and hour offset back
 * into it.
 */
using System;
using Swaf;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizRule;
using Alronia;
using Swaf.Security;

namespace Localization
{
    /// <summary>
    /// This class defines the biz rules for the Localization module related to the 
    /// management of company and user localization settings.
    /// </summary>
    public class CompanyUserLocalizationSettingsBizRules : BaseBizRules
    {
        public string getLocalizationCompanySettingsTemplate(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            // Appends the company options display to the incoming comma-separated template list,
            // so "A,B" becomes "A,B,Localization.Gui.AspNet.CompanyLocalizationOptionsDisplay".
            return resultValue.ToString() + ",Localization.Gui.AspNet.CompanyLocalizationOptionsDisplay";
        }

        public string injectLocalizationUserSettingsTemplate(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            string result = returnValue as string;
            // A null or empty list yields just the display name with no leading comma; "X" yields
            // "X,Localization.Gui.AspNet.LocalizationOptionsDisplay".
            return Cmn.IsEmpty(result) ? "Localization.Gui.AspNet.LocalizationOptionsDisplay" : result + ",Localization.Gui.AspNet.LocalizationOptionsDisplay";
        }

        public IBizObjList getLocalizationCompanySettingsDbFields(IApplication app, IRuleContext context, object resultValue, object[] inputParams)
        {
            // The incoming result is taken as the list of field descriptors; each new entry maps a
            // database column (dbName) to a business object path (bizObjName) under an alias.
            IBizObjList fields = resultValue as IBizObjList;
            IBizObj translationId = fields.insertNew();
            translationId.put("dbName", "translationId");
            translationId.put("bizObjName", "translationId");
            translationId.put("aliasName", "translationId");
            translationId.put("dbType", "UniqueIdentifier");

            IBizObj defaultTimeZone = fields.insertNew();
            defaultTimeZone.put("dbName", "defaultTimeZone");
            // A dotted path reaches the id inside the nested defaultTimeZone object, and its alias
            // flattens the dot to an underscore as "defaultTimeZone_id".
            defaultTimeZone.put("bizObjName", "defaultTimeZone.id");
            defaultTimeZone.put("aliasName", "defaultTimeZone_id");
            defaultTimeZone.put("dbType", "VarChar");

            IBizObj showBuiltIn = fields.insertNew();
            showBuiltIn.put("dbName", "showBuiltInTranslation");
            showBuiltIn.put("bizObjName", "showBuiltInTranslation");
            showBuiltIn.put("aliasName", "showBuiltInTranslation");
            showBuiltIn.put("dbType", "Boolean");

            return fields;
        }

        public void updateUserLocalizationSettings(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            // The business object being saved arrives as the third input parameter.
            IBizObj obj = inputParams[2] as IBizObj;
            // The settings are handed to app data only when the user's translation choice changed,
            // so saving other fields writes nothing here.
            if (obj != null && obj.isDirty("settings.translationId"))
            {
                app.appData["DA.Localization.UpdateUserLocalizationSettings"] = obj;
            }
        }

        public object getUserLocalizationSettings(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            // The user's settings object is changed in place, and returnValue passes through
            // untouched.
            IBizObj settings = CurrentUser["settings"] as IBizObj;
            if (settings != null)
            {
                String timezone = settings["defaultTimeZone.id"] as String;
                if (!Cmn.IsEmpty(timezone))
                {
                    // The stored id is resolved and written back as the zone's canonical Id, along
                    // with its DisplayName.
                    TimeZoneInfo tzinfo = System.TimeZoneInfo.FindSystemTimeZoneById(timezone);
                    if (tzinfo != null)
                    {
                        settings["defaultTimeZone.id"] = tzinfo.Id;
                        settings["defaultTimeZone.name"] = tzinfo.DisplayName;
                        // This stores only the integer hours of BaseUtcOffset under "hoursFromUTC".
                        // getUserLocalizationSettings2 stores only the integer hours under
                        // "hoursFromUTC".
                        settings["defaultTimeZone.hoursFromUTC"] = tzinfo.BaseUtcOffset.Hours;
                    }
                }
            }
            return returnValue;
        }

        public object getUserLocalizationSettings2(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            IBizObj settings = CurrentUser["settings"] as IBizObj;
            if (settings != null)
            {
                // The company's default zone is the starting value; a non-empty zone in the user's
                // own settings replaces it.
                String timezone = ActiveCompany["settings.defaultTimeZone.id"] as String;

                if (!Cmn.IsEmpty(settings["defaultTimeZone.id"]))
                    timezone = settings["defaultTimeZone.id"] as String;

                // When the user has chosen a translation, a Culture object built from the user's
                // iso6392 code and translationId becomes the resource manager's current culture.
                if (settings["translationId"] != null)
                {
                    IBizObj cultureObj = app.bizObjMgr.create("Culture");
                    cultureObj["browserCode"] = settings["iso6392"];
                    cultureObj["translationId"] = settings["translationId"];
                    app.resMgr.CurrentCulture = cultureObj;
                }

                if (!Cmn.IsEmpty(timezone))
                {
                    TimeZoneInfo tzinfo = System.TimeZoneInfo.FindSystemTimeZoneById(timezone);
                    if (tzinfo != null)
                    {
                        settings["defaultTimeZone.id"] = tzinfo.Id ;
                        // This variant stores StandardName, where getUserLocalizationSettings
                        // stores DisplayName; an offset of -03:30 is stored as -3 hours.
                        settings["defaultTimeZone.name"] = tzinfo.StandardName;
                        settings["defaultTimeZone.hoursFromUTC"] = tzinfo.BaseUtcOffset.Hours;
                    }
                }
            }
            return returnValue;
        }
    }
}
