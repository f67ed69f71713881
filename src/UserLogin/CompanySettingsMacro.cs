/*
 * Expands a macro to one setting of the active company. The setting is read from the company
 * bizobj cached by the getCachedCompanyInfo rule under "settings." plus the macro parameter. It
 * returns an empty string when nothing applies.
 */
using System;
using System.Collections.Generic;
using Swaf.Resource;
using Swaf.Container;
using System.Collections;
using Swaf;
using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace UserLogin
{
    public class CompanySettingsMacro : IMacro
    {
        public CompanySettingsMacro(string regname)
        {
        }

        public string calcValue(string macroName, string macroParams, IDictionary workset)
        {
            IApplication app = Application.currentApp;

            // Parameters that are null or still hold a '$', or a principal without additional
            // info, give an empty string.
            if( macroParams != null && macroParams.IndexOf('$') == -1 && 
                app.securityMgr.currentPrincipal.additionalInfo != null )
            {
                Guid companyId = app.securityMgr.currentPrincipal.additionalInfo.get("activeCompanyId") as Guid;

                bool force = false;
                // A ",force" suffix is removed (six characters); for example "theme,force" reads
                // "settings.theme" and skips the company-URL check.
                if( macroParams.EndsWith(",force"))
                {
                    macroParams = macroParams.Substring(0,macroParams.Length - 6);
                    force = true;
                }

                IBizObj tmpCompanyBizObj = app.ruleMgr.execute("getCachedCompanyInfo", companyId).CallResults as IBizObj;
                // Without force, the value is returned only when the session's usingCompanyUrl is
                // not the bool true; a missing or non-bool entry counts as false.
                if( tmpCompanyBizObj != null && !Cmn.IsEmpty(tmpCompanyBizObj["settings."+macroParams]) &&
                    (force || 
                        (app.sessionData["usingCompanyUrl"] is bool &&
                        (bool)app.sessionData["usingCompanyUrl"]) == false))
                    return tmpCompanyBizObj["settings." + macroParams].ToString();
                else
                    return "";
            }
            else
                return "";
        }
    }
}
