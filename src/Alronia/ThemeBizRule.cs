/*
 * Rules that choose the visual theme a user sees. They list the theme folders under App_Themes,
 * add theme display templates to settings screens, and keep the current user's settings.themeName
 * in line with the active company. A company either lets users pick (settings.canUserSelectTheme)
 * or imposes its own settings.themeName on them.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;

namespace Alronia {
    public class ThemeBizRule : BaseBizRules {
        /// <summary>
        /// Puts a space between any character and a following capital, underscore or digit, e.g.
        /// DarkBlue2 becomes Dark Blue 2; matches don't overlap, so ABC becomes A BC.
        /// </summary>
        private static Regex s_capsRegex = new Regex("(.)([A-Z_0-9])");

        /// <summary>
        /// Attaches the full theme list to the incoming result under appThemes; a null returnValue
        /// comes back unchanged.
        /// </summary>
        public IBizObj getCompanyThemeName(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
            try {
                IBizObj themeInfo = returnValue as IBizObj;
                if (returnValue != null)
                    themeInfo["appThemes"] = getCompanyThemes(app, context);
                return themeInfo;
            } catch (Exception e) {
                throw new AlroniaException("Error executing getCompanyThemeName", e);
            }
        }

        public IBizObjList getCompanyThemes(IApplication app, IRuleContext context) {
            IBizObjList themes = app.bizObjMgr.createList("Theme");
            string baseDir = (string)app.appData["baseDir"];
            if (!Cmn.IsEmpty(baseDir)) {
                DirectoryInfo themesDir = new DirectoryInfo(Path.Combine(baseDir, "App_Themes"));
                // The first entry has an empty name and no id and stands for no theme; it is added
                // even without an App_Themes folder, but an empty baseDir returns an empty list.
                IBizObj theme = themes.insertNew();
                theme["name"] = "";
                if (themesDir.Exists) {
                    foreach (DirectoryInfo dir in themesDir.GetDirectories()) {
                        // Skips dot folders and, ignoring case, the nostyle and images folders.
                        if (!dir.Name.StartsWith(".") && string.Compare(dir.Name, "nostyle", true) != 0 && string.Compare(dir.Name, "images", true) != 0) {
                            theme = themes.insertNew();
                            string displayName = s_capsRegex.Replace(dir.Name, "$1 $2");
                            // id keeps the folder name, while name holds the spaced display form.
                            theme["id"] = dir.Name;
                            theme["name"] = displayName;
                        }
                    }
                }
            }
            return themes;
        }

        public string getCompanyThemeSettingsTemplate(IApplication app, IRuleContext context, object resultValue, object[] inputParams) {
            // Appends the company theme template to the comma-separated list; a null resultValue
            // throws.
            return resultValue.ToString() + ",Alronia.Gui.AspNet.CompanyThemeDisplay";
        }

        public string injectUserThemeSettingsTemplate(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
            string templates = returnValue as string;
            // An empty list gets the template alone, so no leading comma appears.
            if (Cmn.IsTrue(ActiveCompany["settings.canUserSelectTheme"]))
                return Cmn.IsEmpty(templates) ? "Alronia.Gui.AspNet.UserThemeDisplay" : templates + ",Alronia.Gui.AspNet.UserThemeDisplay";
            return templates;
        }

        public void setCompanyThemeSetting(IApplication app, IRuleContext context, IBizObj company) {
            try {
                if (company == null) throw new AlroniaException("error executing updateCompanyTheme bizrule. required parameter is null.");
                // The user's theme is overwritten only if the company names a theme, forbids user
                // choice and is the active company.
                if (company["settings.themeName"].ToString().Length > 0) {
                    if (!(bool)company["settings.canUserSelectTheme"] && company["id"].Equals(ActiveCompanyId))
                        CurrentUser["settings.themeName"] = company["settings.themeName"];
                }
            } catch (Exception e) {
                throw new AlroniaException("error executing setCompanyTheme.", e);
            }
        }

        public void updateCompanyTheme(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
            try {
                // The company is the third input parameter; a missing or non-IBizObj value becomes
                // null, which setCompanyThemeSetting rejects.
                IBizObj company = inputParams[2] as IBizObj;
                setCompanyThemeSetting(app, context, company);
            } catch (Exception e) {
                throw new AlroniaException("error executing updateCompanyTheme.", e);
            }
        }

        public void postExtendsUpdateUserTheme(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
            try {
                IBizObj user = inputParams[2] as IBizObj;
                // The company theme fills in only for the current user, and only when they have no
                // theme of their own.
                if (((Swaf.BGuid.Guid)user["id"]).CompareTo(CurrentUser["id"]) == 0 && Cmn.IsEmpty(user["settings.themeName"]))
                    CurrentUser["settings.themeName"] = ActiveCompany["settings.themeName"];
            } catch (Exception e) {
                throw new AlroniaException("error executing updateCompanyTheme.", e);
            }
        }

        public object setUserPrefences(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
            // Uses the company theme if the user has none or the company forbids choice;
            // returnValue passes through.
            if (Cmn.IsEmpty(CurrentUser["settings.themeName"]) || Cmn.IsFalse(ActiveCompany["settings.canUserSelectTheme"]))
                CurrentUser["settings.themeName"] = ActiveCompany["settings.themeName"];
            return returnValue;
        }

        public object validateUserTheme(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
            // Unlike setUserPrefences, an empty user theme stays when choice is allowed, and a
            // non-bool setting makes this cast throw.
            if (!(bool)ActiveCompany["settings.canUserSelectTheme"])
                CurrentUser["settings.themeName"] = ActiveCompany["settings.themeName"];
            return returnValue;
        }

        public string getMessageTemplate(IApplication app, IRuleContext context, IBizObj bizobj) {
            if (bizobj != null)
                return "Alronia.Gui.AspNet.MessageDisplay";
            return "";
        }

        public void setUserCurrentTheme(IApplication app, IRuleContext context, string themeName) {
            // Removing spaces turns a display name like Dark Blue 2 back into the folder name
            // DarkBlue2; a folder name that itself has spaces won't match.
            CurrentUser["settings.themeName"] = themeName.Replace(" ", "");
        }
    }
}
